/*
 * Appends time-stamped lines to an on-screen log by instantiating a text prefab under a content
 * parent, and echoes each line to the Unity console.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.Debugging
{
    public class DebugWindow : MonoBehaviour
    {
        [SerializeField]
        private GameObject textPrefab;

        [SerializeField]
        private Transform contentParent;

        public void Log(string text)
        {
            GameObject instance = UnityEngine.Object.Instantiate(textPrefab);
            // Uses the first Text component in the prefab's children; the console copy leaves out
            // the time stamp.
            instance.GetComponentInChildren<Text>().text = DateTime.Now.ToLongTimeString() + " -> " + text;

            instance.transform.SetParent(contentParent, false);

            Debug.Log(text);
        }
    }
}
