using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The prefab editor's New, Load and Save icons (GameManager shows them in the editor only), wired as the scene
    /// does, outside the taskbar's own icons: New asks to clear the design (TaskbarManager.NewDesign), Save opens the
    /// design dialog (PrefabDialog.Save), Load opens the designs taskbar of the saved designs.
    /// </summary>
    public static class DesignDialog
    {
        public static void Wire(GameObject canvas, GameObject icons, Component taskbar, GameObject taskBar)
        {
            var dialog = Make.Hidden(canvas, "PrefabDialog", "PrefabDialog");
            var prefabDialog = Make.Get(dialog, "PrefabDialog");
            Wiring.Set(prefabDialog, "nameInput", Make.Input(dialog, "DesignNameInput"));
            Make.Button(dialog, "SaveDesignButton", () =>
            {
                Make.Call(prefabDialog, "Save");
                ((MonoBehaviour)prefabDialog).StartCoroutine(CloseAfterSave(dialog));
            });
            Make.Button(dialog, "CloseDesignButton", () => dialog.SetActive(false));
            Icon(icons, "New").onClick.AddListener(() => Make.Call(taskbar, "NewDesign"));
            Icon(icons, "Save").onClick.AddListener(() => dialog.SetActive(true));
            Icon(icons, "Load").onClick.AddListener(() => Icon(taskBar, "Blueprints").onClick.Invoke());
        }

        /// <summary>Closes the dialog once its save has written the thumbnail (rendered at the end of the frame of the save).</summary>
        static IEnumerator CloseAfterSave(GameObject dialog)
        {
            yield return new WaitForEndOfFrame();
            yield return null;
            dialog.SetActive(false);
        }

        static Button Icon(GameObject parent, string name)
        {
            return parent.transform.Find(name).GetComponent<Button>();
        }
    }
}
