/*
 * Declares internal SpeechState, which is either None or Displaying.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.Speech
{
	enum SpeechState
	{
		None,
		Displaying
	}
}
