/*
 * Shows a tooltip after the pointer has rested on this object for a short delay. Start puts
 * pointer-enter and pointer-exit listeners on an EventTrigger. Entering starts a timer in unscaled
 * time, and once OpenDelaySeconds pass, LateUpdate builds the tooltip from the shared "Tooltip"
 * resource and keeps it at the cursor, held inside the screen. Leaving the object stops the timer
 * and runs a coroutine that plays the close animation before destroying the instance, while
 * DeactivateImmediate destroys it at once. The activated and deactivating flags keep a close from
 * starting twice.
 */
using Assets.Code.Library;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    public class SmartTooltip : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is loaded once and shared by every tooltip in the scene.
        /// </summary>
        private static GameObject tooltipPrefab;

        private GameObject tooltipInstance;
        private Transform image;
        public string ToolTipText;
        private bool activated, deactivating;

        private RectTransform rect;

        private static readonly Vector2 defaultSize = new Vector2(200, 40);
        /// <summary>
        /// Zero means defaultSize is used; any other value replaces it.
        /// </summary>
        public Vector2 overideSize = Vector2.zero;
        private Animator anim;

        public bool BestFit = true;
        public int FontSize = 11;
        public int MinimumFontSize = 5;
        public int MaximumFontSize = 17;
        private float openTimer;
        public float OpenDelaySeconds = 0.5f;
        private bool timerRunning;
        public float CloseSpeed = 3.0f;

        public bool Activated
        {
            get { return activated; }
        }

        private EventTrigger _eventTrigger;

        private void Start()
        {
            if (tooltipPrefab == null)
            {
                tooltipPrefab = Resources.Load<GameObject>("Tooltip");
            }

            _eventTrigger = gameObject.GetOrAddComponent<EventTrigger>();
            // Clearing first means the repeated Start calls from LateUpdate do not stack duplicate
            // listeners, but it also drops any other entries on this EventTrigger.
            _eventTrigger.triggers.Clear();

            var pointerEnterEventTriggerEntry = new EventTrigger.Entry {eventID = EventTriggerType.PointerEnter};
            pointerEnterEventTriggerEntry.callback.AddListener(PointerEnterHandler);
            _eventTrigger.triggers.Add(pointerEnterEventTriggerEntry);

            var pointerExitEventTriggerEntry = new EventTrigger.Entry {eventID = EventTriggerType.PointerExit};
            pointerExitEventTriggerEntry.callback.AddListener(PointerExitHandler);
            _eventTrigger.triggers.Add(pointerExitEventTriggerEntry);

            if (!string.IsNullOrEmpty(ToolTipText))
            {
                // Turns the two-character sequence backslash-n into a real line break.
                ToolTipText = ToolTipText.Replace("\\n", "\n");
            }
        }

        public void PointerExitHandler(BaseEventData bed)
        {
            timerRunning = false;
            Deactivate();
        }

        public void PointerEnterHandler(BaseEventData bed)
        {
            openTimer = 0;
            timerRunning = true;
        }

        public void Activate()
        {
            // With no text set, nothing is created and activated stays false, so a later
            // Deactivate does nothing.
            if (!string.IsNullOrEmpty(ToolTipText))
            {
                tooltipInstance = Instantiate(tooltipPrefab);

                image = tooltipInstance.transform.FindChild("Image");
                var text = tooltipInstance.GetComponentInChildren<Text>();
                text.text = ToolTipText;
                text.resizeTextForBestFit = BestFit;
                text.resizeTextMinSize = MinimumFontSize;
                text.resizeTextMaxSize = MaximumFontSize;
                text.fontSize = FontSize;
                rect = image.GetComponent<RectTransform>();

                rect.sizeDelta = overideSize != Vector2.zero ? overideSize : defaultSize;

                anim = tooltipInstance.GetComponent<Animator>();
                // Starts at zero scale, and the TooltipOpen animation then plays from there.
                rect.localScale = Vector3.zero;


                activated = true;
                deactivating = false;
                PositionImage();
                anim.Play("TooltipOpen");
            }
        }

        public void Deactivate()
        {
            // A close that is already running is not started again.
            if (activated && !deactivating)
            {
                StartCoroutine(Close());
            }
        }

        public void DeactivateImmediate()
        {
            if (activated)
            {
                Destroy(tooltipInstance);
                activated = false;
            }
        }

        private System.Collections.IEnumerator Close()
        {
            deactivating = true;

            if (anim != null)
            {
                // Plays TooltipClose on layer 0, passing CloseSpeed as Animator.Play's normalized
                // start time.
                anim.Play("TooltipClose", 0, CloseSpeed);
                var state = anim.GetCurrentAnimatorStateInfo(0);
                var clip = anim.GetCurrentAnimatorClipInfo(0);
                // Re-reads the animator every frame until the current clip is TooltipClose and its
                // normalized time reaches 1, because a state started with Play only shows up after
                // the animator updates.
                while (clip.Length == 0 || clip[0].clip.name != "TooltipClose" || state.normalizedTime < 1.0f)
                {
                    yield return null;
                    // Stops waiting if the animator was destroyed with the tooltip in the
                    // meantime.
                    if (anim == null)
                    {
                        break;
                    }
                    clip = anim.GetCurrentAnimatorClipInfo(0);
                    state = anim.GetCurrentAnimatorStateInfo(0);
                }
            }

            activated = false;
            if (tooltipInstance != null)
            {
                Destroy(tooltipInstance);
            }
        }

        private void LateUpdate()
        {
            // Runs Start again when the trigger is missing or its entries were cleared, so the
            // listeners are rebuilt.
            if (_eventTrigger == null || _eventTrigger.triggers.Count == 0)
            {
                Start();
            }

            if (timerRunning)
            {
                // Unscaled time keeps the delay counting even when Time.timeScale is zero.
                openTimer += Time.unscaledDeltaTime;
                if (openTimer >= OpenDelaySeconds)
                {
                    timerRunning = false;
                    Activate();
                }
            }

            if (activated)
            {
                // If the tooltip was destroyed somewhere else, the state is reset instead of
                // moving an object that is gone.
                if (tooltipInstance == null || image == null || image.gameObject == null)
                {
                    activated = false;
                    tooltipInstance = null;
                    image = null;
                }
                else
                {
                    PositionImage();
                }
            }
        }


        private void PositionImage()
        {
            // Places the image 46 units above the cursor, then moves it one unit at a time until
            // its rect fits the screen. For example, on a screen 1920 wide with a rect 200 wide at
            // rect.x 0, pos.x 1800 steps down to 1720.
            image.position = Input.mousePosition + new Vector3(0, 46);

            var pos = image.position;
            while (pos.x + rect.rect.x < 0)
                ++pos.x;

            while (pos.x + rect.rect.x + rect.sizeDelta.x > Screen.width)
                --pos.x;

            while (pos.y + rect.rect.y < 0)
                ++pos.y;

            while (pos.y + rect.rect.y + rect.sizeDelta.y > Screen.height)
                --pos.y;

            image.position = pos;
        }
    }
}
