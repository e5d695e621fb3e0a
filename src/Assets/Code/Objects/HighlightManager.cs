/*
 * Highlights an object by moving it and its children onto a named layer, and temporarily enables
 * any disabled mesh renderers so the highlight covers them. On records the colour and layer and
 * enables the component. While highlighted, Update keeps reapplying the layer and renderers. Off
 * restores the layer captured in Awake and disables again the renderers it had turned on.
 */
using Assets.Code.Library;
using UnityEngine;

namespace Assets.Code.Objects
{
    class HighlightManager : MonoBehaviour
    {

        public const string defaultHighlightLayer = "Highlight";
        public Color HighlightColour { get; private set; }
        /// <summary>
        /// Compares the live layer with the layer captured in Awake rather than reading the
        /// highlighted flag.
        /// </summary>
        public bool IsHighlighted { get { return gameObject.layer != (int)origLayer; } }
        public LayerMask OrigLayer { get { return origLayer; } }

        LayerMask origLayer;
        bool highlighted;
        bool manageMeshes;
        LayerMask highlightLayer;
        MeshRenderer[] renderers;
        System.Collections.Generic.List<MeshRenderer> hiddenRenderers = new System.Collections.Generic.List<MeshRenderer>();

        void Awake()
        {
            // The original layer is captured once here, so On must not run before Awake.
            origLayer = gameObject.layer;
        }

        public void On(Color colour, string layer)
        {
            highlighted = true;
            highlightLayer = LayerMask.NameToLayer(layer);
            enabled = true;

            manageMeshes = false;
            HighlightColour = colour;
            gameObject.SetLayerRecursively((int)highlightLayer);

            // The renderer list is captured when On is called. Update re-checks only these
            // renderers, not children added later.
            renderers = gameObject.GetComponentsInChildren<MeshRenderer>();
            hiddenRenderers.Clear();

            foreach (var r in renderers)
            {
                if (!r.enabled)
                {
                    manageMeshes = true;
                    hiddenRenderers.Add(r);
                    r.enabled = true;
                }
            }
        }

        public void Off()
        {
            highlighted = false;
            enabled = false;
            gameObject.SetLayerRecursively((int)origLayer);

            if (manageMeshes)
            {
                // The null check covers renderers destroyed while the object was highlighted.
                hiddenRenderers.ForEach(mr => { if (mr != null) mr.enabled = false; });
                hiddenRenderers.Clear();
            }
        }

        void Update()
        {
            if (highlighted)
            {
                foreach (var r in renderers)
                {
                    if (r != null)
                    {
                        // Catches renderers that other code disabled during the highlight, and
                        // records them so Off disables them again.
                        if (!r.enabled)
                        {
                            manageMeshes = true;
                            hiddenRenderers.Add(r);
                            r.enabled = true;
                        }
                    }
                }

                // The layer is reapplied every frame, so anything that moved a child back to
                // another layer is overridden.
                gameObject.SetLayerRecursively((int)highlightLayer);
            }
        }
    }
}
