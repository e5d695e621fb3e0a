/*
 * Builds a pop-up menu of buttons for the selected game objects, or a spawn menu for a clicked
 * coordinate. Build reads the objects given to SetAffectedObjects and asks each ContextActions
 * component for its actions through RequestActions. Once every component has replied,
 * AnalyseActions moves actions that lack a tool or an assigned kin into the unavailable set, and
 * active and inactive buttons are created. In instant dev mode, Destroy, Grow and UnGrow buttons
 * are added. CreateSpawnAtMenu instead lists animal and plant spawn buttons. Both paths clear the
 * old buttons and place the panel to the right of the mouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BeardedManStudios.Network;
using Assets.Code.Commands.Actions;
using Assets.Code.Forge;
using Assets.Code.Objects;
using Assets.Code.UI.Crafting;
using Assets.Code.UI.Selection;
using Assets.Code.UI.Speech;
using Assets.Code.World;
using Assets.Code.Attributes;
using Assets.Code.Plants;
using Assets.Code.Utility;
using Assets.Code.Library;

namespace Assets.Code.UI.ContextMenu
{
	public class ContextMenuBuilder : MonoBehaviour
	{
		[SerializeField]
		private GameObject buttonPrefab;
		/// <summary>
		/// Must be set through SetAffectedObjects before Build is called, because Build enumerates
		/// it.
		/// </summary>
		private GameObject[] affectedObjects;
		private ContentSizeFitter sizeFitter;
		/// <summary>
		/// True when the latest set of replies held at least one available or unavailable action.
		/// </summary>
		private bool valid;

		private List<ContextButton> contextButtons = new List<ContextButton>();
		private List<InactiveButton> inactiveButtons = new List<InactiveButton>();
		/// <summary>
		/// Buttons made by CreateButton, so that RemoveExistingButtons can destroy them.
		/// </summary>
		private List<GameObject> manualButtons = new List<GameObject>();

		void Awake ()
		{
			sizeFitter = GetComponent<ContentSizeFitter> ();
		}

		public void Build ()
		{
			var cas = affectedObjects
				.Where (a => a != null && a.GetComponent<ContextActions> () != null)
				.Select (a => a.GetComponent<ContextActions> ())
				.ToArray ();

			// cas already excludes nulls, so this is true only when no object has ContextActions;
			// Build then leaves the current buttons and visibility untouched.
			if (cas.All (c => c == null))
				return;

			RemoveExistingButtons ();

			// Reset before the request, because the result arrives only in the callback.
			valid = false;

			// The callback runs once every component has replied, which may be after Build has
			// returned.
			RequestActions (
				cas: cas,
				actionsRecvCallback: delegate(ActionType[] availableActions, ActionType[] unavailableActions) {
					valid = availableActions.Any () || unavailableActions.Any ();

					if (valid) {
						DisabledAction[] disabledActions;

						// Can move actions from available to unavailable and returns the reason
						// for each moved action.
						AnalyseActions (affectedObjects, ref availableActions, ref unavailableActions, out disabledActions);

						gameObject.SetActive (true);

						int buttons = 0;

						// Create buttons for each available action
						foreach (var actionType in availableActions) {
							// A per-iteration copy, so each click handler keeps its own action
							// type.
							ActionType _at = actionType;
							ContextButton button = new ContextButton (
								                       actionType: _at,
								                       buttonPrefab: buttonPrefab,
								                       affectedObjects: affectedObjects,
								                       parent: transform);
							button.OnClick += delegate(ContextButton cb) {
								gameObject.SetActive (false);

								// Besides hiding the menu, a Chop click during the starvation
								// event makes the kin nearest the block under the cursor speak the
								// invalid-work line.
								if (_at == ActionType.Chop && EventManager.Instance.IsEventActive<StarvationImminentEvent> ()) {
									Coordinate hit, _;

									HelperMethods.GetBlockAtCursorCollider (out hit, out _);

									// Squared distance is enough for ordering and avoids a square
									// root.
									var kin = KinInfo.AllKin
										.OrderBy (k => (k.transform.position - hit.ToVector3 ()).sqrMagnitude)
										.First ();

									kin.GetComponent<SpeechManager> ().Say ("StarvationInvalidWork", new SpeechTag("worktype", "logging"));
								}
							};
							this.contextButtons.Add (button);

							buttons++;
						}

						foreach (var actionType in unavailableActions) {
							// Combines each component's own disabled entries with the reasons from
							// AnalyseActions. First takes the earliest match, so a component's
							// entry comes before an AnalyseActions reason such as "Bucket
							// required", and each unavailable action needs a matching entry.
							DisabledAction[] disabled = cas
								.Where (c => c != null)
								.SelectMany (c => c.DisabledActions)
								.Concat (disabledActions)
								.Distinct ()
								.ToArray ();
									                
							InactiveButton button = new InactiveButton (
								                        ia: disabled.First (d => d.ActionType == actionType),
								                        buttonPrefab: buttonPrefab,
								                        parent: transform);
							inactiveButtons.Add (button);

							buttons++;
						}

						// Add DevTool buttons
						if (Engine.DevConsole.InstantMode) {
							// Create destroy button
							Button destroyButton = CreateButton ();
							destroyButton.GetComponentInChildren<Text> ().text = "Destroy";

							destroyButton.onClick.AddListener (delegate() {
								gameObject.SetActive (false);
								Selection2D.Instance.DestroyMenu ();
								// Iterates over a copy of the selection.
								foreach (GameObject g in affectedObjects.ToList()) {
									GameObject objToDestroy = g;

									ObjectDetails details = g.GetComponent<ObjectDetails> ();
									// Selecting part of a plant destroys the whole Plant object
									// above it.
									if (details != null && details.ObjectType.In (new[]{ "Tree", "FruitTree", "Vegetable" })) {
										objToDestroy = g.GetComponentInParent<Plant> ().gameObject;
									}

									ForgeHelper.NetworkDestroy (objToDestroy);

									Controls.Instance.selectedGameObjects = new GameObject[0];
								}
							});

							// Grow and UnGrow appear only when every selected object is a tree,
							// fruit tree or vegetable.
							if (affectedObjects.All (a => a.GetComponent<ObjectDetails> () != null && a.GetComponent<ObjectDetails> ().ObjectType.In (new[]{ "Tree", "FruitTree", "Vegetable" }))) {
								// Create grow button
								Button growButton = CreateButton ();
								growButton.GetComponentInChildren<Text> ().text = "Grow";

								growButton.onClick.AddListener (delegate() {
									gameObject.SetActive (false);
									Selection2D.Instance.DestroyMenu ();
									foreach (GameObject g in affectedObjects.ToList()) {
										Plant p = g.GetComponentInParent<Plant> ();

										p.ForceGrow ();
									}

									Controls.Instance.selectedGameObjects = new GameObject[0];
								});

								// Create ungrow button
								Button unGrowButton = CreateButton ();
								unGrowButton.GetComponentInChildren<Text> ().text = "UnGrow";

								unGrowButton.onClick.AddListener (delegate() {
									gameObject.SetActive (false);
									Selection2D.Instance.DestroyMenu ();
									foreach (GameObject g in affectedObjects.ToList()) {
										Plant p = g.GetComponentInParent<Plant> ();

										p.ForceUnGrow ();
									}

									Controls.Instance.selectedGameObjects = new GameObject[0];
								});
							}

							// The dev tools add one to the count, even though up to three buttons
							// are created.
							buttons++;
						}

						// Places the panel 70 pixels to the right of the cursor.
						transform.position = Input.mousePosition + new Vector3 (70, 0);

						// For example, 11 buttons use PreferredSize and 10 use MinSize.
						this.sizeFitter.horizontalFit = buttons > 10 ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.MinSize;
					} else {
						gameObject.SetActive (false);
					}
				});
		}

		/// <summary>
		/// Works on list copies of both arrays and writes them back through ref, so the caller sees
		/// the filtered sets.
		/// </summary>
		private void AnalyseActions (GameObject[] gameObjects, ref ActionType[] availableActions, ref ActionType[] unavailableActions, out DisabledAction[] disabledActions) {
			List<ActionType> unavailable = new List<ActionType> (unavailableActions);
			List<ActionType> available = new List<ActionType> (availableActions);

			List<DisabledAction> disabled = new List<DisabledAction> ();

			// Pools the tools from the global inventory with the Tool burden of every kin.
			var playerToolItems = Engine.GlobalInventory.PeekItems ("Tool");

			var toolItems = new List<Item> (playerToolItems);

			foreach (var kin in KinInfo.AllKin) {
				var b = kin.FindChild ("Tool", true).GetComponent<Burden> ();

				foreach (var kvp in b.Inventory) {
					toolItems.Add (new Item (kvp.Key, kvp.Value));
				}
			}

			// Adds up quantities per block: one Axe in the global inventory plus two in kin
			// burdens gives Axe 3.
			var playerTools = new Inventory ();

			foreach (var item in toolItems) {
				int cur = 0;
				if (playerTools.TryGetValue (item.Block, out cur)) {
					cur += item.Quantity;

					playerTools [item.Block] = cur;
				} else {
					playerTools.Add (item.Block, item.Quantity);
				}
			}

			// Loops over the original array while editing the copies, so removing items does not
			// disturb the loop.
			foreach (ActionType action in availableActions) {
				switch (action) {
				case ActionType.Milk:
					// A fresh Block is created only for comparison, so the match relies on Block
					// equality with ==.
					Block bucket = Engine.BlockManager.CreateBlock ("Bucket");

					// Checks only that the tool is present, not how many there are.
					bool hasBucket = playerTools.Any (i => i.Key == bucket);

					if (!hasBucket) {
						unavailable.Add (action);
						available.Remove (action);

						var disabledAction = new DisabledAction ("Bucket required", action);
						disabled.Add (disabledAction);
					} else if (!AnyAssignedTo (ActionType.Milk)) {
						unavailable.Add (action);
						available.Remove (action);

						var disabledAction = new DisabledAction ("No Kin assigned", action);
						disabled.Add (disabledAction);
					}
					break;
				case ActionType.Shear:
					Block shears = Engine.BlockManager.CreateBlock ("Shears");

					bool hasShears = playerTools.Any (i => i.Key == shears);

					if (!hasShears) {
						unavailable.Add (action);
						available.Remove (action);

						var disabledAction = new DisabledAction ("Shears required", action);
						disabled.Add (disabledAction);
					} else if (!AnyAssignedTo (ActionType.Shear)) {
						unavailable.Add (action);
						available.Remove (action);

						var disabledAction = new DisabledAction ("No Kin assigned", action);
						disabled.Add (disabledAction);
					}
					break;
				case ActionType.KillAnimal:
					Block axe = Engine.BlockManager.CreateBlock ("Axe");

					bool hasAxe = playerTools.Any (i => i.Key == axe);

					if (!hasAxe) {
						unavailable.Add (action);
						available.Remove (action);

						var disabledAction = new DisabledAction ("Axe required", action);
						disabled.Add (disabledAction);
					} else if (!AnyAssignedTo (ActionType.KillAnimal)) {
						unavailable.Add (action);
						available.Remove (action);

						var disabledAction = new DisabledAction ("No Kin assigned", action);
						disabled.Add (disabledAction);
					}
					break;
				// Herding needs no tool, only a kin assigned to it.
				case ActionType.Herd:
					if (!AnyAssignedTo (ActionType.Herd)) {
						unavailable.Add (action);
						available.Remove (action);

						var disabledAction = new DisabledAction ("No Kin assigned", action);
						disabled.Add (disabledAction);
					}
					break;
				}
			}

			disabledActions = disabled.ToArray ();
			// Distinct removes repeats that occur when an action appears more than once in the
			// input.
			availableActions = available.Distinct ().ToArray ();
			unavailableActions = unavailable.Distinct ().ToArray ();
		}

		/// <summary>
		/// True if any kin is allocated to the action.
		/// </summary>
		private bool AnyAssignedTo (ActionType actionType) {
			return KinInfo.AllKin.Any (k => k.GetComponent<KinInfo> ().IsAllocatedTo (actionType));
		}

		/// <summary>
		/// Subscribes to each component's reply event and then asks it for actions. Replies are
		/// counted, and the callback fires when the count reaches the number of components. For
		/// example, with three components it fires on the third reply.
		/// </summary>
		private void RequestActions (ContextActions[] cas, System.Action<ActionType[], ActionType[]> actionsRecvCallback) {
			int totalCas = cas.Length;
			int count = 0;

			List<ActionType> actions = new List<ActionType> ();
			List<ActionType> disabled = new List<ActionType> ();

			foreach (var c in cas) {
				c.OnActionsRecieved += delegate(ActionType[] ar, ActionType[] dar) {
					count++;

					actions.AddRange (ar);
					disabled.AddRange (dar);

					if (count == totalCas) {
						var available = actions.Distinct ().ToArray ();

						// An action that is available on any object is removed from the
						// unavailable set, even if another object disables it.
						var unavailable = disabled.Distinct ().Where (d => !available.Contains (d)).ToArray ();
                                    
						actionsRecvCallback (available, unavailable);
					}
				};

				c.GetActions ();
			}

		}

		/// <summary>
		/// Synchronous version that reads Actions and DisabledActions directly, skips null
		/// components and sorts both results by name.
		/// </summary>
		private void ComputeActions (ContextActions[] cas, out ActionType[] availableActions, out ActionType[] unavailableActions)
		{
			List<ActionType> available = new List<ActionType> ();
			List<ActionType> unavailable = new List<ActionType> ();

			foreach (var c in cas) {
				if (c == null)
					continue;

				if (c.Actions != null)
					available.AddRange (c.Actions.Select (a => a.ActionType));

				if (c.DisabledActions != null)
					unavailable.AddRange (c.DisabledActions.Select (a => a.ActionType));
			}

			available = available.Distinct ().ToList ();

			//Create unique list of available actions
			availableActions = available.OrderBy (a => a.ToString ()).ToArray ();
			// As in RequestActions, actions that are available anywhere are left out of the
			// unavailable set.
			unavailableActions = unavailable.Distinct ().Where (u => !available.Contains (u)).OrderBy (a => a.ToString ()).ToArray ();
		}

		/// <summary>
		/// Destroys the wrapped buttons and manual buttons, then any children that are left, so the
		/// panel starts empty.
		/// </summary>
		private void RemoveExistingButtons ()
		{
			this.contextButtons.ForEach (b => b.Destroy ());
			this.contextButtons.Clear ();

			this.inactiveButtons.ForEach (b => b.Destroy ());
			this.inactiveButtons.Clear ();

			this.manualButtons.ForEach (Destroy);
			this.manualButtons.Clear ();
			
			this.transform.gameObject.DestroyChildren();
		}

		public void SetAffectedObjects (GameObject[] gameObjects)
		{
			affectedObjects = gameObjects;
		}

		public void CreateSpawnAtMenu (Coordinate loc)
		{
			// Activated before building, unlike Build, which activates only after replies arrive.
			this.gameObject.SetActive (true);

			RemoveExistingButtons ();

			CreateAnimalsMenu (loc);
			CreatePlantsMenu (loc);

			transform.position = Input.mousePosition + new Vector3 (70, 0);

			// Every spawn button is made by CreateButton, so manualButtons.Count is the number of
			// buttons.
			sizeFitter.horizontalFit = manualButtons.Count > 10 ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.MinSize;
		}

		private void CreatePlantsMenu (Coordinate loc)
		{
			// Collects the plant prefabs of every biome and sorts them by name.
			var plantObjects = Engine.BiomeManager.Biomes.SelectMany (p => p.Plants)
			                          .Select (p => p.GetComponent<Plant> ())
			                          .OrderBy (p => p.PlantName)
			                          .ToArray ();

			foreach (var p in plantObjects) {
				// Create button
				Button newButton = CreateButton ();
				newButton.GetComponentInChildren<Text> ().text = "Plant " + p.PlantName;

				GameObject prefab = p.gameObject;

				newButton.onClick.AddListener (delegate() {
					// Prefabs without a networked behaviour are instantiated locally at loc.
					// Others go through Networking with AllBuffered, and their position is set in
					// the spawn callback.
					if (prefab.GetComponentInChildren<SimpleNetworkedMonoBehavior> () == null)
					{
						// Instantiate prefab, set position
						GameObject newObject = Instantiate (prefab, 
							loc.ToVector3 (), 
							Quaternion.identity);
		                        
						newObject.GetComponent<Plant> ().SetComplete ();

						gameObject.SetActive (false);

						// Locally created plants are registered with the tracker right away.
						Engine.ObjectTracker.TrackObject (newObject);
					}
					else
					{
						// The menu hides only when the networked spawn callback runs, not at the
						// moment of the click.
						Networking.Instantiate (prefab, NetworkReceivers.AllBuffered, (s) => {
							GameObject newObject = s.gameObject;
							newObject.transform.position = loc.ToVector3 ();
							
							newObject.GetComponent<Plant> ().SetComplete ();
							
							gameObject.SetActive (false);

							Engine.ObjectTracker.TrackObject (newObject);
						});
					}
				});
			}
		}

		private void CreateAnimalsMenu (Coordinate loc)
		{
			AnimalManager am = FindObjectOfType<AnimalManager> ();

			// Sorts the animal prefabs by friendly name so the button order is stable.
			var animalInfos = am.animalPrefabs.Select (a => a.GetComponent<AnimalInfo> ()).OrderBy (a => a.FriendlyName).ToArray ();

			foreach (var a in animalInfos) {
				// Create button
				Button newButton = CreateButton ();
				newButton.GetComponentInChildren<Text> ().text = "Spawn " + a.GetComponent<AnimalInfo> ().FriendlyName;

				GameObject prefab = a.gameObject;

				newButton.onClick.AddListener (delegate() {
							// Every animal spawns through the network, and its position is set
							// after instantiation.
							Networking.Instantiate (prefab, NetworkReceivers.AllBuffered, (s) => {
								GameObject newObject = s.gameObject;
								newObject.transform.position = loc.ToVector3 ();
								
								gameObject.SetActive (false);

								Engine.ObjectTracker.TrackObject (newObject);
							});
				});
			}
		}

		/// <summary>
		/// Instantiates the prefab and hides its Accent child if it has one. It parents the button
		/// to this panel, clears the tooltip and removes any old listeners so each caller attaches
		/// only its own handler. The button is also recorded for cleanup.
		/// </summary>
		private Button CreateButton ()
		{
			var newObject = ((GameObject)Instantiate (buttonPrefab));
			var accent = newObject.transform.FindChild ("Accent");
			if (accent != null)
				accent.gameObject.SetActive (false);
			newObject.transform.ResetParent (this.transform);

			newObject.GetComponent<TooltipTrigger> ().ToolTipText = string.Empty;

			Button b = newObject.GetComponent<Button> ();
			b.interactable = true;
			b.onClick.RemoveAllListeners ();
            
			manualButtons.Add (newObject);

			return b;
		}
	}
}
