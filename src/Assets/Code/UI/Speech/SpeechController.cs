using Assets.Code.Kin;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Assets.Code.UI.Maps;

namespace Assets.Code.UI.Speech
{
	enum SpeechState
	{
		None,
		Displaying
	}
}
