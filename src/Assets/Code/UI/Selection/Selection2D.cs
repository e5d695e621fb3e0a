/*
 * Turns left-mouse drags into selections of world objects. It draws a screen-space rectangle while
 * dragging and highlights, through Controls, the objects whose collider centres project inside it,
 * or those under the cursor for a tiny drag. A single selected object opens the matching crafting,
 * research or info UI. Update runs a state machine from Normal to Selecting and back, refreshing
 * highlights every few frames while dragging and once on release. selectionStart, firstTag and
 * prevSelected carry the tag choice between refreshes, and currentUI or craftDialog tracks the
 * open UI that DestroyMenu closes.
 */
using Assets.Code.Game;
using Assets.Code.Objects;
using Assets.Code.UI.Crafting2;
using Assets.Code.UI.InfoDialog;
using Assets.Code.Utility;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.Selection
{
    internal class Selection2D : MonoBehaviour
    {
        #region singleton
        static Selection2D instance;
        /// <summary>
        /// Set in Awake, so it is null before any instance wakes and refers to the last one that
        /// woke.
        /// </summary>
        public static Selection2D Instance { get { return instance; } }
        #endregion

        
        [SerializeField]
        GameObject Panel;

        Image image;
        RectTransform rect;
        GameObject border;
        private readonly Collider[] hits = new Collider[100];
        [SerializeField]
        private GameObject dialogs;
        [SerializeField]
        private GameObject taskbarIcons;
        [SerializeField]
        private Transform taskBarParent;
        [SerializeField]
        private Transform objectHolder;
        [SerializeField]
        private GameObject craftingDialogPrefab;
        [SerializeField]
        private GameObject researchDialogPrefab;
        private readonly RaycastHit[] results = new RaycastHit[25];
        SelectionState state;
        bool selectionStart;
        Vector3 startPoint, endPoint;
        /// <summary>
        /// While dragging, highlights are refreshed at most once every 8 frames, and only on a
        /// frame where the mouse moved.
        /// </summary>
        const int frameSkipMax = 8;
        int currentFrame;
        private IBuildable currentUI;
        private GameObject craftDialog;
        /// <summary>
        /// The tag chosen when a selection starts, reused by later refreshes; it stays null until
        /// the first choice is made.
        /// </summary>
        private string firstTag;

        private void Awake()
        {
            instance = this;
            rect = Panel.GetComponent<RectTransform>();
            image = Panel.GetComponent<Image>();
            // The border is taken to be the panel's first child.
            border = Panel.transform.GetChild(0).gameObject;
        }

        private void OnEnable()
        {
            ResetSelection();
        }

        /// <summary>
        /// Hides the rectangle and returns to Normal; OnEnable calls this so a re-enabled component
        /// never resumes an old drag.
        /// </summary>
        public void ResetSelection()
        {
            endPoint = startPoint = Vector3.zero;
            image.enabled = false;
            border.SetActive(false);
            state = SelectionState.Normal;
        }

        void Update()
        {
            if (GameManager.GameMode == GameMode.PrefabEditor) return;
            switch (state)
            {
                case SelectionState.Normal:
                    {
                        // GetMouseButton is true on every frame the button is held, so a press
                        // that was blocked is re-tested each frame until it is released.
                        if (Controls.Instance.InputMode == InputMode.Normal && Input.GetMouseButton(0))
                        {
                            // A press starts no selection while any child of dialogs is active or
                            // while the pointer is over anything inside a Taskbar or
                            // BuildingTaskbar hierarchy.
                            bool hit = ActiveDialogs();

                            if (!hit)
                            {
                                List<RaycastResult> results = new List<RaycastResult>();
                                var eventData = new PointerEventData(EventSystem.current)
                                {
                                    position = Input.mousePosition
                                };

                                EventSystem.current.RaycastAll(eventData, results);

                                if (results.Any(r => r.gameObject.name == "Taskbar" || AnyParent(r.gameObject, "Taskbar") || r.gameObject.name == "BuildingTaskbar" || AnyParent(r.gameObject, "BuildingTaskbar")))
                                {
                                    hit = true;
                                }
                            }

                            if (!hit)
                            {
                                state = SelectionState.Selecting;
                                // Start and end are equal, so the rectangle begins with zero size.
                                endPoint = startPoint = Input.mousePosition;
                                UpdateRect();
                                image.enabled = true;
                                border.SetActive(true);
                                selectionStart = true;
                            }
                        }
                        break;
                    }
                case SelectionState.Selecting:
                    {
                        // The change flag must be computed before endPoint is overwritten, or it
                        // would always be false.
                        bool change = endPoint != Input.mousePosition;
                        endPoint = Input.mousePosition;
                        UpdateRect();
                        currentFrame++;
                        // The counter keeps rising while the mouse is still, so the first moving
                        // frame at or past 8 refreshes at once and resets it.
                        if (currentFrame >= frameSkipMax && change)
                        {
                            currentFrame = 0;
                            HighlightInsideSelection();
                            if (Controls.Instance.selectedGameObjects != null && Controls.Instance.selectedGameObjects.Length==1 )
                            {
                                LaunchInfoDialog();
                            }
                            else
                            {
                                DestroyMenu();
                            }
                        }
                        // Release always triggers a final refresh regardless of the throttle, so
                        // the highlights match the final rectangle.
                        if (Input.GetMouseButtonUp(0))
                        {
                            HighlightInsideSelection();
                            state = SelectionState.Normal;
                            image.enabled = false;
                            border.SetActive(false);
                            if (Controls.Instance.selectedGameObjects != null && Controls.Instance.selectedGameObjects.Length == 1)
                            {
                                LaunchInfoDialog();
                            }
                            else
                            {
                                DestroyMenu();
                            }
                        }
                        break;
                    }

                case SelectionState.Selected:
                    // Leaves Selected only on the next fresh press.
                    if (Input.GetMouseButtonDown(0))
                    {
                        state = SelectionState.Normal;
                    }
                    break;
            }
        }


        /// <summary>
        /// Uses activeInHierarchy, so a child that is active under an inactive parent does not
        /// block selection.
        /// </summary>
        private bool ActiveDialogs()
        {
            foreach (Transform child in dialogs.transform)
            {
                if (child.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the object itself and then each ancestor up to the root.
        /// </summary>
        private bool AnyParent(GameObject go, string nameText)
        {
            if (go.name == nameText)
            {
                return true;
            }
            if (go.transform.parent != null)
            {
                return AnyParent(go.transform.parent.gameObject, nameText);
            }
            return false;
        }

        /// <summary>
        /// The last object picked by click cycling; it is excluded next time, so repeated clicks on
        /// overlapping objects step through them.
        /// </summary>
        private GameObject prevSelected;
        /// <summary>
        /// Acts only in Normal input mode with exactly one selected object. It opens a crafting
        /// dialog if the object has a CraftingManager, else a research dialog if it is tagged
        /// ResearchDesk, else LaunchUI for an InfoBuilderBase, and it clears highlights after
        /// either dialog.
        /// </summary>
        private void LaunchInfoDialog()
        {
            bool shouldDeselect = false;

            if (Controls.Instance.InputMode == InputMode.Normal)
            {
                if (Controls.Instance.selectedGameObjects != null && Controls.Instance.selectedGameObjects.Length==1)
                {
                    // When called after the button is released, the rectangle is closed here;
                    // during a drag it stays visible.
                    if (!Input.GetMouseButton(0))
                    {
                        state = SelectionState.Normal;
                        image.enabled = false;
                        border.SetActive(false);
                    }

                    // The true argument includes colliders on inactive children.
                    Collider col = Controls.Instance.selectedGameObjects[0].GetComponentInChildren<Collider>(true);
                    GameObject go = HelperMethods.ColliderToGameObject(col);

                   

                    if (go.GetComponent<CraftingManager>() != null)
                    {
                        craftDialog = Instantiate(craftingDialogPrefab);
                        craftDialog.GetComponent<CraftingDialogController>().SetMachine(go);
                        craftDialog.transform.SetParent(Engine.Canvas.transform, false);
                        shouldDeselect = true;
                    }
                    else if (go.CompareTag("ResearchDesk"))
                    {
                        craftDialog = Instantiate(researchDialogPrefab);
                        craftDialog.transform.SetParent(Engine.Canvas.transform, false);
                        shouldDeselect = true;
                    }
                    else if (go.GetComponent<InfoBuilderBase>()!=null)
                    {
                        LaunchUI(go.GetComponent<InfoBuilderBase>());
                    }
                }
                else if(!EventSystem.current.IsPointerOverGameObject())
                {
                    DestroyMenu();
                }
            }

            if (shouldDeselect)
            {
                Controls.Instance.DeselectHighlights();
            }
        }

        /// <summary>
        /// Closes currentUI if one is set, otherwise the crafting or research dialog, so at most
        /// one is closed per call. Returns whether anything was closed, and only the dialog branch
        /// re-enables controls.
        /// </summary>
        public bool DestroyMenu()
        {
            bool removed = false;
            if (currentUI != null)
            {
                removed = true;
                currentUI.Destroy();
                currentUI = null;
                taskbarIcons.SetActive(true);
            }
            else if (craftDialog != null)
            {
                removed = true;
                Destroy(craftDialog);
                taskbarIcons.SetActive(true);
                Controls.Instance.EnableControls();
            }

            return removed;
        }

        private void LaunchUI(IBuildable ui)
        {
            if (state != SelectionState.Normal && !Input.GetMouseButton(0)) {
                state = SelectionState.Normal;
                image.enabled = false;
                border.SetActive(false);
            }

            // Returns early for the same UI, so periodic refreshes during a drag do not rebuild it
            // every 8 frames.
            if (currentUI != null && ui == currentUI)
            {
                return;
            }
            // Taskbar icons stay hidden while an info UI is shown; DestroyMenu shows them again.
            taskbarIcons.SetActive(false);
            if (currentUI != null)
            {
                currentUI.Destroy();
            }
            currentUI = ui;
            // References must be set before Build.
            currentUI.SetReferences(taskBarParent,objectHolder);
            currentUI.Build();
        }

        void UpdateRect()
        {
            // Componentwise min and max let a drag in any direction give a positive size; start
            // (300,100) and end (100,250) give position (100,100) and size (200,150).
            Vector3 min = Vector3.Min(startPoint, endPoint), max = Vector3.Max(startPoint, endPoint);
            rect.position = min;
            rect.sizeDelta = max - min;
        }

        void HighlightInsideSelection()
        {
            Controls.Instance.DeselectHighlights();
            var results2 = new List<GameObject>();
            //if this is a small mouse drag, let's just assume he is intending to select 1 construct or component
            bool objectsUnderCursor = false;
            // A squared drag length of 200 or less, about 14 pixels, counts as a click; a 10x10
            // drag is exactly 200 and takes this branch.
            if ((endPoint - startPoint).sqrMagnitude <= 200)
            {
                IEnumerable<GameObject> bestObject = HelperMethods.GetObjectsUnderCursor();
                results2.AddRange(bestObject);
                objectsUnderCursor = true;
                // On release, selectionStart is cleared, so a click is resolved by the cycling
                // branch below rather than by tag choice.
                if (!Input.GetMouseButton(0))
                {
                    selectionStart = false;
                }
            }
            else//otherwise a 2d selection box that returns all the objects within
            {
                Vector3 min = Vector3.Min(startPoint, endPoint), max = Vector3.Max(startPoint, endPoint);
                // The ray passes through the rectangle's centre, and the first non-empty terrain
                // cell within 4000 along it serves as the anchor.
                Ray ray = Controls.Instance.CurrentCamera.ScreenPointToRay(min + ((max - min) / 2));
                IEnumerable<Coordinate> cells = Picking.GetCellsOnRay(ray, 4000);

                Coordinate firstFull = cells.FirstOrDefault(c => !Engine.TerrainEntity[c].Empty);


                Vector2 min2d = Vector2.Min(startPoint, endPoint), max2d = Vector2.Max(startPoint, endPoint);

                // Only colliders within 100 units of the anchor are considered, then filtered by
                // where their bounds centres land on screen.
                Collider[] colls = Physics.OverlapSphere(firstFull.ToVector3(), 100);
                int count = colls.Length;
                
                for (int i = 0; i < count; i++)
                {
                    Collider coll = colls[i];

                    if (Intersects(coll.bounds.center, min2d, max2d))
                    {
                        GameObject go1 = HelperMethods.ColliderToGameObject(coll);
                        results2.Add(go1);
                    }
                }
            }

            if (results2.Count > 0)
            {
                // At the start of a selection one tag is chosen: for a click, Kin wins if any
                // candidate has it; otherwise the tag of the candidate nearest the camera is used.
                // Only objects with that tag are highlighted.
                if (selectionStart)
                {
                    string mostOccuringTag;
                    if (objectsUnderCursor)
                    {
                        if (results2.Any(s => s.CompareTag("Kin")))
                        {
                            mostOccuringTag = "Kin";
                        }
                        else
                        {
                            mostOccuringTag =
                                results2.OrderBy(
                                    s => (s.transform.position - Controls.Instance.CurrentCamera.transform.position).sqrMagnitude)
                                    .First()
                                    .tag;
                        }
                    }
                    else
                    {
                        mostOccuringTag =
                            results2.OrderBy(
                                s => (s.transform.position - Controls.Instance.CurrentCamera.transform.position).sqrMagnitude)
                                .First()
                                .tag;
                    }
                    GameObject[] selectedGOs = results2.Where(s => s.CompareTag(mostOccuringTag)).ToArray();

                    // selectionStart is cleared only after something is highlighted, so the tag
                    // choice is retried on the next refresh.
                    if (selectedGOs.Length > 0)
                    {
                        Controls.Instance.HighlightObjects(selectedGOs, false);
                        firstTag = mostOccuringTag;
                        selectionStart = false;
                    }
                }
                else
                {
                    // Later refreshes reuse firstTag. For a click, one candidate is taken
                    // directly; with several, prevSelected is skipped and firstTag matches sort
                    // first because true orders above false. For example, with A (firstTag,
                    // prevSelected), B (firstTag) and C (another tag), B is chosen.
                    IEnumerable<GameObject> selectedGOs;
                    if (objectsUnderCursor)
                    {
                        selectedGOs = new GameObject[0];
                        if (results2.Count == 1)
                        {
                            selectedGOs = new[] {results2[0]};
                        }
                        else if (results2.Count > 1)
                        {
                            if (string.IsNullOrEmpty(firstTag))
                            {
                                // If no tag has been chosen yet, the first candidate's tag is
                                // used.
                                firstTag = results2[0].tag;
                            }
                            var sortedByTag = results2.Where(s => s != prevSelected).OrderByDescending(s => s.CompareTag(firstTag));
                            GameObject selectGO = sortedByTag.FirstOrDefault();
                            if (selectGO != null)
                            {
                                selectedGOs = new[] {selectGO};
                                prevSelected = selectGO;
                            }
                        }
                    }
                    else
                    {
                        selectedGOs = results2.Where(s => s.CompareTag(firstTag));
                    }

                    Controls.Instance.HighlightObjects(selectedGOs.ToArray(), false);
                }
            }
        }

        static bool Intersects(Vector3 center, Vector2 min, Vector2 max)
        {
            // Projects the world point to screen pixels and compares only x and y with the
            // rectangle; the depth component is ignored.
            Vector3 h = Controls.Instance.CurrentCamera.WorldToScreenPoint(center);

            return h.x >= min.x &&
                   h.x <= max.x &&
                   h.y >= min.y &&
                   h.y <= max.y;
        }
    }
}
