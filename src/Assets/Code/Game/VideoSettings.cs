/*
 * A Unity component whose Start callback runs no code, so attaching it has no effect.
 */
using UnityEngine;

public class VideoSettings : MonoBehaviour
{
	void Start ()
	{
	}
}
