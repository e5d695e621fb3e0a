/*
 * Lists the save folders under the save root that contain an info.dat and lets the player pick one
 * to see its thumbnail and name. Depending on DialogMode, it then either saves the current game
 * under a typed or generated name or loads the chosen folder. Awake reads DialogMode to decide
 * which handler the main button gets, so the mode must be set before the component wakes. Clicking
 * an entry stores its folder name in saveFolderName, which LoadGameFromDisk reads later. Autosaves
 * take the same SaveToDisk path silently and rotate old Autosave_ folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Assets.Code.UI
{
    public class SaveGameDialog : MonoBehaviour
    {
        public enum SaveDialogMode { Save, Load }

        [Header("Configuration")] [SerializeField] private GameObject saveEntryPrefab;
        [SerializeField] private GameObject deleteConfirmDialog;                                                                                                                                                          
        [SerializeField] private Transform existingSavesParent;
        [SerializeField] private Text placeholderText;
        [SerializeField] private Text inputText;
        [SerializeField] private Text saveInfoText;
        [SerializeField] private Button saveGameButton;
        [SerializeField] private GameObject overwriteDialog;
        [SerializeField] private GameObject parentDialog;
        [SerializeField] private GameObject versionMismatchDialogPrefab;
        [SerializeField] private RawImage thumbnail;
        /// <summary>
        /// Receives the folder name when a load actually starts, either directly or after the
        /// version prompt.
        /// </summary>
        [SerializeField] private LoadGameController loadGame;
        /// <summary>
        /// Activated just before each call to loadGame.Load so progress is visible while loading.
        /// </summary>
        [SerializeField] private Slider progressBar;

        /// <summary>
        /// Found in Awake only in Save mode; DoAutoSave looks it up itself when the dialog was
        /// never woken in Save mode.
        /// </summary>
        private SaveGame saveGame;

        private Button confirmOverwrite;
        /// <summary>
        /// Holds the bare folder name, not the full path, set by an entry click. It is null until
        /// then, which is why Load mode keeps the button disabled until an entry is clicked.
        /// </summary>
        private string saveFolderName;
        public SaveDialogMode DialogMode;

        private void Awake()
        {
            if (DialogMode == SaveDialogMode.Save)
            {
                // The overwrite dialog's YesButton is cached once here; SaveToDisk replaces its
                // listener each time it prompts.
                confirmOverwrite = overwriteDialog.transform.FindChildRecursive("YesButton", true).GetComponent<Button>();
                saveGame = FindObjectOfType<SaveGame>();
                // This timestamped name is what SaveToDisk falls back to when the input field is
                // left empty.
                placeholderText.text = GenerateDefaultSaveName();
                saveGameButton.onClick.AddListener(()=>SaveToDisk(inputText.text,false));
            }
            else
            {
                saveGameButton.onClick.AddListener(LoadGameFromDisk);
                saveGameButton.interactable = false;
            }


            // The serialized thumbnail is replaced by the first RawImage found among the children
            // and stays hidden until an entry with a readable thumbnail is clicked.
            thumbnail = GetComponentInChildren<RawImage>();
            thumbnail.enabled = false;
        }

        /// <summary>
        /// Reads the chosen folder's info.dat and compares its three version fields with 8.0.0. On
        /// any difference it shows a prompt whose OK loads anyway and whose Cancel closes the
        /// prompt and re-enables the button; on a match it loads directly.
        /// </summary>
        private void LoadGameFromDisk()
        {

            JObject info = JObject.Parse(System.IO.File.ReadAllText(GameSettings.SaveGameRoot + "/" + saveFolderName +
                                                                    "/info.dat"));
            int major = (int)info.Value<int>("MajorVersion");
            int minor = (int)info.Value<int>("MinorVersion");
            int build = (int)info.Value<int>("BuildVersion");
            if (major != 8 || minor != 0 || build != 0)
            {
                GameObject dialog = Instantiate(versionMismatchDialogPrefab);
                // The prompt is parented to the object named Canvas with false, so it keeps the
                // prefab's local layout.
                dialog.transform.SetParent(GameObject.Find("Canvas").transform, false);
                Button okbtn = dialog.FindChild("OkButton", true).GetComponent<Button>(); 
                Button cancelbtn = dialog.FindChild("CancelButton", true).GetComponent<Button>(); 
                // Disabled while the prompt is open so a second click cannot stack another prompt
                // or start a parallel load.
                saveGameButton.interactable = false;

                okbtn.onClick.RemoveAllListeners();
                okbtn.onClick.AddListener(() =>
                {
                    progressBar.gameObject.SetActive(true);
                    loadGame.Load(saveFolderName);
                    Destroy(dialog);
                });

                cancelbtn.onClick.RemoveAllListeners();
                cancelbtn.onClick.AddListener(()=>
                {
                    Destroy(dialog);
                    saveGameButton.interactable = true;
                });
            }
            else
            {
                progressBar.gameObject.SetActive(true);
                loadGame.Load(saveFolderName);
            }

        }

        /// <summary>
        /// The list is rebuilt on every opening so that new or deleted saves show up. In Save mode
        /// the overwrite prompt is hidden so that one left open last time does not reappear.
        /// </summary>
        void OnEnable()
        {
            PopulateExistingSaves();
            if (DialogMode == SaveDialogMode.Save)
            {
                overwriteDialog.SetActive(false);
            }

            //If the dialog was opened with the mouse over the round Save button, Unity will lock a change in button state until mouse moves off/on the button
            //Solution is to force set the interactable state, since CurrentSelectedGameObject becomes null when a dialog is opened.
            //This keeps interactable false, even when the mouse is over the button.
            else
            {
                saveGameButton.interactable = false;
            }
            
        }

        /// <summary>
        /// Can run while the dialog is inactive; the name comes from GetAutoSaveName, which also
        /// trims older autosaves before the new one is written.
        /// </summary>
        public void DoAutoSave()
        {
            if (saveGame == null)
            {
                saveGame = FindObjectOfType<SaveGame>();
            }

            string name = GetAutoSaveName();
            SaveToDisk(name,true);
        }


        /// <summary>
        /// Counts folders whose name starts with Autosave_, and when there are more than five,
        /// keeps the four with the newest info.dat write times and deletes the rest. For example,
        /// with six autosaves the two oldest go and the new save makes five; with exactly five
        /// nothing is removed and the new save makes six, which is trimmed next time.
        /// </summary>
        private string GetAutoSaveName()
        {
            int count = 0;
            Dictionary<string, DateTime> autosaves = new Dictionary<string, DateTime>(); 

            string[] directories = System.IO.Directory.Exists(GameSettings.SaveGameRoot) ? System.IO.Directory.GetDirectories(GameSettings.SaveGameRoot) : new string[0];
            foreach (var d in directories)
            {
                if (System.IO.Path.GetFileName(d).StartsWith("Autosave_", StringComparison.Ordinal))
                {
                    count++;
                    DateTime time = System.IO.File.GetLastWriteTime(d + "/info.dat");
                    autosaves.Add(d,time);
                }
            }

            if (count > 5)
            {
                var sorted = autosaves.OrderByDescending(s=>s.Value).Select(s=>s.Key).ToArray();

                for (int i = 0; i < sorted.Length; i++)
                {
                    if (i >= 4)
                    {
                        System.IO.Directory.Delete(sorted[i],true);
                    }
                }
            }

            // The name embeds the local time as yy-MM-dd_HH-mm-ss, so two autosaves within the
            // same second get the same name.
            return "Autosave_" + String.Format("{0:yy-MM-dd_HH-mm-ss}", DateTime.Now);
        }

        /// <summary>
        /// Destroys the current entries and adds one per folder that has an info.dat, newest
        /// info.dat write time first. Folders without info.dat are skipped, and a missing save root
        /// leaves the list empty.
        /// </summary>
        private void PopulateExistingSaves()
        {
            existingSavesParent.gameObject.DestroyChildren();
            if (System.IO.Directory.Exists(GameSettings.SaveGameRoot))
            {
                string[] directories = System.IO.Directory.GetDirectories(GameSettings.SaveGameRoot);
                List<string> validDirectories = new List<string>();

                foreach (var s in directories)
                {
                    if (System.IO.File.Exists(s + "/info.dat"))
                    {
                        validDirectories.Add(s);
                    }
                }

                validDirectories = validDirectories.OrderByDescending(f => System.IO.File.GetLastWriteTime(f + "/info.dat")).ToList();

                validDirectories.ForEach(CreateSaveEntry);
            }
        }

        private void CreateSaveEntry(string saveFolder)
        {
            GameObject saveEntry = Instantiate(saveEntryPrefab);
            saveEntry.transform.SetParent(existingSavesParent, false);
            // The label is the Name field stored in info.dat, not the folder name.
            saveEntry.FindChild("SaveNameFile", true).GetComponent<Text>().text = GetSaveName(saveFolder + "/info.dat");

            EventTrigger trigger = saveEntry.AddComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.PointerClick;
            entry.callback.AddListener(bed=> 
            {
                // If thumbnail.png is missing or unreadable, the catch hides the thumbnail and the
                // later lines are skipped, so saveFolderName keeps the previous pick and the Load
                // button stays as it was.
                try
                {
                    byte[] bytes = System.IO.File.ReadAllBytes(saveFolder + "/thumbnail.png");
                    // 2x2 is only a starting size; LoadImage resizes the texture to the PNG's
                    // dimensions.
                    Texture2D tx = new Texture2D(2,2);
                    tx.LoadImage(bytes);
                    thumbnail.texture = tx;
                    thumbnail.enabled = true;
                    saveInfoText.text = saveEntry.FindChild("SaveNameFile", true).GetComponent<Text>().text;
                    saveFolderName = System.IO.Path.GetFileName(saveFolder);
                    // Copies the label into the InputField that owns inputText, so pressing Save
                    // next reuses this save's name and leads to the overwrite prompt.
                    inputText.transform.parent.GetComponent<InputField>().text = saveInfoText.text;
                    if (DialogMode == SaveDialogMode.Load)
                    {
                        saveGameButton.interactable = true;
                    }
                }
                catch
                {
                    thumbnail.enabled = false;
                }
            } 
            );
            trigger.triggers.Add(entry);

            // Every entry shares one confirm dialog, so its OK and Cancel listeners are cleared
            // and rebound on each click to act on this entry's folder only.
            saveEntry.FindChild("DeleteButton", true).GetComponent<Button>().onClick.AddListener(() =>
            {
                deleteConfirmDialog.SetActive(true);
                Button deleteOK = deleteConfirmDialog.FindChild("OKButton", true).GetComponent<Button>();
                deleteOK.onClick.RemoveAllListeners();
                deleteOK.onClick.AddListener(()=>
                {
                    DeleteSaveFolder(saveFolder);
                    deleteConfirmDialog.SetActive(false);
                    // The list is rebuilt so that the deleted entry disappears.
                    PopulateExistingSaves();
                });
                Button deleteCancel = deleteConfirmDialog.FindChild("CancelButton", true).GetComponent<Button>();
                deleteCancel.onClick.RemoveAllListeners();
                deleteCancel.onClick.AddListener(()=>
                {
                    deleteConfirmDialog.SetActive(false);
                });
            });
        }

        /// <summary>
        /// Tries to delete the folder up to 20 times, sleeping 1 ms and logging after each failure.
        /// It stops as soon as the folder is gone or a delete succeeds; after 20 failures the
        /// folder stays and nothing is raised to the caller.
        /// </summary>
        private void DeleteSaveFolder(string folder)
        {
            int count = 0;
            bool retry = false;

            do
            {
                try
                {
                    if (!System.IO.Directory.Exists(folder)){break;}
                    System.IO.Directory.Delete(folder, true);
                    retry = false;
                }
                catch (Exception e)
                {
                    Debug.Log("Error removing savegame -> " + folder + " msg -> " + e.Message);
                    Thread.Sleep(1);
                    retry = true;
                    count++;
                }
            } while (retry && count < 20);
        }

        private string GetSaveName(string infodatfile)
        {
            JObject info = JObject.Parse(System.IO.File.ReadAllText(infodatfile));
            return info["Name"].ToString();
        }
       
        /// <summary>
        /// An empty name falls back to the placeholder's timestamp name. Only interactive saves
        /// check for an existing folder named by StripIllegalChars(fileName) and ask before
        /// overwriting; silent autosaves save at once and leave the dialogs as they are. After an
        /// interactive save, the parent dialog, if assigned, is reactivated and this one hidden.
        /// </summary>
        private void SaveToDisk(string saveName, bool silent)
        {
            string fileName = !String.IsNullOrEmpty(saveName) ? saveName : placeholderText.text; 

            if (!silent && System.IO.Directory.Exists(GameSettings.SaveGameRoot + "/" + SaveGame.StripIllegalChars(fileName)))
            {
                overwriteDialog.SetActive(true);
                // The listener is replaced so confirming saves under the name from the latest
                // click, not from earlier prompts.
                confirmOverwrite.onClick.RemoveAllListeners();
                confirmOverwrite.onClick.AddListener(() =>
                {
                    saveGame.SaveToDisk(fileName);
                    overwriteDialog.SetActive(false);
                    if (parentDialog)
                    {
                        parentDialog.SetActive(true);
                    }
                    gameObject.SetActive(false);
                });
            }
            else
            {
                saveGame.SaveToDisk(fileName);
                if (!silent)
                {
                    if (parentDialog)
                    {
                        parentDialog.SetActive(true);
                    }
                    gameObject.SetActive(false);
                }
            }

        }

        private string GenerateDefaultSaveName()
        {
            // Produces a compact yyMMdd_HHmmss stamp, unlike the dashed autosave format, so
            // default names never start with Autosave_.
            return "SaveGame"+String.Format("{0:yyMMdd_HHmmss}",DateTime.Now);
        }
    }
}
