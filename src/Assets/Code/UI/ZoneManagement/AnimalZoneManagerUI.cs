/*
 * A modal dialog that edits one animal zone: its name, the kin assigned to it, and which farming
 * jobs are enabled. Init must run before Start, because Start reads the zone manager to fill the
 * kin dropdown, choose the initial kin, and set which toggles are available and on. Hunting
 * excludes collecting, shearing and milking; the setHere flag keeps the toggle listeners from
 * re-entering while one of them clears the others. OK writes the dialog state back through
 * ApplyChanges; Cancel and Quit only close the dialog, and Remove destroys the zone. While the
 * dialog is enabled, the general controls are disabled.
 */
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.UI.Taskbar;
using Assets.Code.Zones;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.ZoneManagement
{
	public class AnimalZoneManagerUI : MonoBehaviour
	{
		private AnimalZoneManager zoneManager;

		[Header("Controls")]
		[SerializeField]
		private InputField zoneNameInputField;

		[SerializeField]
		private Toggle shepherdToggle;

		[SerializeField]
		private Toggle collectToggle;

		[SerializeField]
		private Toggle shearToggle;

		[SerializeField]
		private Toggle milkToggle;

		[SerializeField]
		private Toggle huntToggle;

		[SerializeField]
		private Dropdown kinDropdown;

		[SerializeField]
		private GameObject hintDialog;

		[SerializeField]
		private Button okButton;

		[SerializeField]
		private Button cancelButton;

		[SerializeField]
		private Button removeButton;

		[SerializeField]
		private Button quitButton;

		/// <summary>
		/// True only while ToggleChangedHandler is clearing collect, milk and shear, so their
		/// listeners leave hunt on and return early.
		/// </summary>
		private bool setHere;

		public void Init(AnimalZoneManager zoneManager)
		{
			this.zoneManager = zoneManager;
		}

		private void OnEnable()
		{
			Controls.Instance.DisableControls();
		}

		private void OnDisable()
		{
			// The null check lets the dialog be disabled even when no Controls instance remains.
			if (Controls.Instance != null)
			{
				Controls.Instance.EnableControls();
			}
		}

		private void Start()
		{
			SetupButtons();
			PopulateWorkers();

			// Keeps an existing zone name; an unnamed zone gets the first free generated name.
			zoneNameInputField.text = string.IsNullOrEmpty(zoneManager.ZoneName) ? GenerateName() : zoneManager.ZoneName;

			kinDropdown.onValueChanged.RemoveAllListeners();
			kinDropdown.onValueChanged.AddListener((t) =>
			{
				SetAvailableToggles(kinDropdown.options[t].text);
			});

			shepherdToggle.onValueChanged.RemoveAllListeners();
			shepherdToggle.onValueChanged.AddListener(ToggleChangedHandler);

			collectToggle.onValueChanged.RemoveAllListeners();
			collectToggle.onValueChanged.AddListener((b) =>
			{
				// setHere is false when the user clicks, so any change to collect, shear or milk
				// turns hunt off, and hunt's own listener then updates the OK button.
				huntToggle.isOn = setHere;
				ToggleChangedHandler(b);
			});

			shearToggle.onValueChanged.RemoveAllListeners();
			shearToggle.onValueChanged.AddListener((b) =>
			{
				huntToggle.isOn = setHere;
				ToggleChangedHandler(b);
			});

			milkToggle.onValueChanged.RemoveAllListeners();
			milkToggle.onValueChanged.AddListener((b) =>
			{
				huntToggle.isOn = setHere;
				ToggleChangedHandler(b);
			});

			huntToggle.onValueChanged.RemoveAllListeners();
			huntToggle.onValueChanged.AddListener(ToggleChangedHandler);
		}

		/// <summary>
		/// Static, so every dialog instance shares it and the hint is shown only after the first
		/// OK.
		/// </summary>
		private static bool firstRun = true;

		private void ToggleChangedHandler(bool value)
		{
			if (setHere)
			{
				return;
			}
			// OK is usable only while at least one job is selected.
			okButton.interactable = (shepherdToggle.isOn || collectToggle.isOn || shearToggle.isOn || milkToggle.isOn || huntToggle.isOn);
			if (huntToggle.isOn)
			{
				setHere = true;
				// Each assignment may fire its toggle's listener, which sees setHere set and
				// returns without touching hunt.
				collectToggle.isOn = milkToggle.isOn = shearToggle.isOn = false;
				setHere = false;
			}
		}

		private void SetToggleValues()
		{
			// A toggle that is not interactable is forced off whatever the zone manager holds.
			shepherdToggle.isOn = shepherdToggle.interactable && zoneManager.Shepherding;
			collectToggle.isOn = collectToggle.interactable && zoneManager.Collecting;
			shearToggle.isOn = shearToggle.interactable && zoneManager.Shearing;
			milkToggle.isOn = milkToggle.interactable && zoneManager.Milking;
			huntToggle.isOn = huntToggle.interactable && zoneManager.Hunting;
		}

		private void SetAvailableToggles(string kinName)
		{
			KinInfo kinInfo = null;

			shepherdToggle.interactable = false;
			collectToggle.interactable = false;
			shearToggle.interactable = false;
			milkToggle.interactable = false;
			huntToggle.interactable = false;

			// "None" is the placeholder at index 0, so choosing it leaves every toggle disabled.
			if (kinName != "None")
			{
				// Matches kin by full name; if two kin share a name, the first one wins.
				kinInfo = KinInfo.AllKin.Select(k => k.GetComponent<KinInfo>()).FirstOrDefault(k => k.FullName == kinName);
				if (kinInfo != null)
				{
					shepherdToggle.interactable = kinInfo.IsWorkable(KinInfo.WorkType.FarmingShepherding);
					collectToggle.interactable = kinInfo.IsWorkable(KinInfo.WorkType.FarmingCollecting);
					shearToggle.interactable = kinInfo.IsWorkable(KinInfo.WorkType.FarmingShearing);
					milkToggle.interactable = kinInfo.IsWorkable(KinInfo.WorkType.FarmingMilking);
					huntToggle.interactable = kinInfo.IsWorkable(KinInfo.WorkType.FarmingHunting);
				}
			}
			// The tooltip stays empty when the toggle is usable or no kin is selected, and
			// otherwise explains why the toggle is disabled.
			shepherdToggle.gameObject.GetOrAddComponent<SmartTooltip>().ToolTipText = shepherdToggle.interactable || kinInfo == null ? string.Empty : kinInfo.FullName + " has not been allocated to Shepherding";
			collectToggle.gameObject.GetOrAddComponent<SmartTooltip>().ToolTipText = collectToggle.interactable || kinInfo == null? string.Empty : kinInfo.FullName + " has not been allocated to Collecting";
			shearToggle.gameObject.GetOrAddComponent<SmartTooltip>().ToolTipText = shearToggle.interactable || kinInfo == null ? string.Empty : kinInfo.FullName + " has not been allocated to Shearing";
			milkToggle.gameObject.GetOrAddComponent<SmartTooltip>().ToolTipText = milkToggle.interactable || kinInfo == null ? string.Empty : kinInfo.FullName + " has not been allocated to Milking";
			huntToggle.gameObject.GetOrAddComponent<SmartTooltip>().ToolTipText = huntToggle.interactable || kinInfo == null ? string.Empty : kinInfo.FullName + " has not been allocated to Hunting";

			// Runs after the interactable flags are set, because SetToggleValues depends on them.
			SetToggleValues();
			
			// Recomputed here because a Toggle only raises onValueChanged when its value actually
			// changes, so no listener may have updated OK.
			okButton.interactable = shepherdToggle.isOn || collectToggle.isOn || shearToggle.isOn || milkToggle.isOn || huntToggle.isOn;
		}

		private static string GenerateName()
		{
			// Tries 1 to 999 and returns the first name no zone uses; for example, with zones #1
			// and #2 taken it returns "Animal Zone #3".
			int i = 1;
			while (i < 1000)
			{
				if (AnimalZoneManager.ZoneManagers.All(z => z.ZoneName != "Animal Zone #" + i))
				{
					return "Animal Zone #" + i;
				}
				++i;
			}
			return "Animal Zone #";
		}

		private void SetupButtons()
		{
			okButton.onClick.RemoveAllListeners();
			okButton.onClick.AddListener(() =>
			{
				ApplyChanges();
				// On the first OK, the dialog stays open behind the hint and is destroyed by the
				// hint's footer button; on later OKs it closes at once.
				if (firstRun)
				{
					firstRun = false;
					hintDialog.SetActive(true);
					Button hintButton = hintDialog.FindChild("Footer", true).GetComponentInChildren<Button>();
					hintButton.onClick.RemoveAllListeners();
					hintButton.onClick.AddListener(() =>
					{
						Destroy(gameObject);
					});
				}
				else
				{
					Destroy(gameObject);
				}
				// Deselect runs immediately, even while the hint is still showing.
				TaskbarManager.Instance.Deselect();
			});

			cancelButton.onClick.RemoveAllListeners();
			cancelButton.onClick.AddListener(() =>
			{
				Destroy(gameObject);
				TaskbarManager.Instance.Deselect();
			});

			quitButton.onClick.RemoveAllListeners();
			quitButton.onClick.AddListener(() =>
			{
				Destroy(gameObject);
				TaskbarManager.Instance.Deselect();
			});

			removeButton.onClick.RemoveAllListeners();
			removeButton.onClick.AddListener(() =>
			{
				zoneManager.DestroyZone();
				Destroy(gameObject);
				TaskbarManager.Instance.Deselect();
			});
		}

		private void ApplyChanges()
		{
			// Animals assigned under the old name are moved to the new one; this runs before
			// ZoneName is overwritten because it matches on the old name, and it is skipped when
			// the zone has no name yet.
			if (!string.IsNullOrEmpty(zoneManager.ZoneName))
			{
				foreach (KeyValuePair<string, AnimalInfo> keyValuePair in AnimalInfo.AllAnimals)
				{
					if (keyValuePair.Value.AssignedZone == zoneManager.ZoneName)
					{
						keyValuePair.Value.AssignedZone = zoneNameInputField.text;
					}
				}
			}

			zoneManager.ZoneName = zoneNameInputField.text;
			
			// Index 0 is the "None" option.
			if (kinDropdown.value == 0)
			{
				zoneManager.UnAssignKin();
			}
			else
			{
				// First throws if no kin matches; the options come from the same kin list, so a
				// listed name normally resolves.
				zoneManager.AssignKin(KinInfo.AllKin.Select(k => k.GetComponent<KinInfo>()).First(k => k.FullName == kinDropdown.options[kinDropdown.value].text).gameObject);
			}

			// Only toggles that are both on and interactable enable a job.
			zoneManager.ToggleShepherding(shepherdToggle.isOn && shepherdToggle.interactable);
			zoneManager.ToggleCollecting(collectToggle.isOn && collectToggle.interactable);
			zoneManager.ToggleMilking(milkToggle.isOn && milkToggle.interactable);
			zoneManager.ToggleShearing(shearToggle.isOn && shearToggle.interactable);
			zoneManager.ToggleHunting(huntToggle.isOn && huntToggle.interactable);

		}

		#region Worker Assignation

		private void PopulateWorkers()
		{
			kinDropdown.ClearOptions();
			kinDropdown.options.Add(new Dropdown.OptionData("None"));

			foreach (GameObject kin in KinInfo.AllKin)
			{
				// Dead kin are skipped, and a living kin is listed only if it can do at least one
				// farming job.
				if (kin.GetComponent<Health>().Status == HealthState.Dead)
				{
					continue;
				}
				KinInfo kinInfo = kin.GetComponent<KinInfo>();
				if (kinInfo.IsWorkable(KinInfo.WorkType.FarmingShepherding) ||
				    kinInfo.IsWorkable(KinInfo.WorkType.FarmingCollecting) ||
				    kinInfo.IsWorkable(KinInfo.WorkType.FarmingShearing) ||
				    kinInfo.IsWorkable(KinInfo.WorkType.FarmingMilking) ||
				    kinInfo.IsWorkable(KinInfo.WorkType.FarmingHunting))
				{
					kinDropdown.options.Add(new Dropdown.OptionData(kinInfo.FullName));
				}
			}

			// Selects the current assignee if it is alive and listed, otherwise "None"; a zone
			// with no assignee defaults to the first listed kin when one exists.
			int index = 0;
			if (zoneManager.Assignee != null)
			{
				if (!KinInfo.DeadKin.Contains(zoneManager.Assignee))
				{
					string fullname = zoneManager.Assignee.GetComponent<KinInfo>().FullName;
					Dropdown.OptionData option = kinDropdown.options.FirstOrDefault(o => o.text == fullname);
					if (option != null)
					{
						index = kinDropdown.options.IndexOf(option);
					}
				}
			}
			else if(kinDropdown.options.Count > 1)
			{
				index = 1;
			}

			kinDropdown.value = index;
			// Needed because the options list was changed directly and the caption would otherwise
			// be stale.
			kinDropdown.RefreshShownValue();
			// The dropdown's runtime listener is only added later in Start, so toggle availability
			// is set here directly.
			SetAvailableToggles(kinDropdown.options[index].text);
		}

		#endregion Worker Assignation
	}
}
