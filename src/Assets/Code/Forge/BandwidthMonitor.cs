/*
 * Samples the networking layer's running byte counters once a second, turns them into per-interval
 * deltas and keeps a rolling average of the last WINDOW_SIZE deltas in each direction. F8 toggles
 * an on-screen readout that only the owning instance draws. Each direction's line appears only
 * once its window has filled.
 */
using BeardedManStudios.Network;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Forge
{
    public class BandwidthMonitor : BeardedManStudios.Network.SimpleNetworkedMonoBehavior
    {
        /// <summary>
        /// Must be set before Awake. Both windows are sized once from this value, and the indices
        /// wrap at it.
        /// </summary>
        public int WINDOW_SIZE = 10;

        private float _avgIn;
        private float _avgOut;

        private float[] InWindow;
        private float[] OutWindow;

        private float inSum;
        private int inIndex;

        private float outSum;
        private int outIndex;

        private bool enoughSamplesIn;
        private bool enoughSamplesOut;

        private float beginBytesInCheck;
        private float beginBytesOutCheck;

        private float lastBytesInCheck;
        private float lastBytesOutCheck;

        private bool visible;

        void Awake()
        {
            InWindow = new float[WINDOW_SIZE];
            OutWindow = new float[WINDOW_SIZE];
        }

        void Start()
        {
            StartCoroutine(updateBand());
        }

        /// <summary>
        /// Works as a ring buffer: the sample already in the slot is subtracted and the new one
        /// added, so inSum stays the window total without re-summing. The divisor is always
        /// WINDOW_SIZE. With 10 slots and three 2048-byte samples the result is 614.4, which is why
        /// enoughSamplesIn hides the readout until the window wraps.
        /// </summary>
        private float getAvgIn(float bytesIn)
        {
            inSum -= InWindow[inIndex];
            inSum += bytesIn;
            InWindow[inIndex] = bytesIn;

            inIndex = inIndex + 1;

            if (inIndex == WINDOW_SIZE)
            {
                inIndex = 0;
                enoughSamplesIn = true;
            }

            return inSum / WINDOW_SIZE;
        }

        private float getAvgOut(float bytesOut)
        {
            outSum -= OutWindow[outIndex];
            outSum += bytesOut;
            OutWindow[outIndex] = bytesOut;

            outIndex = outIndex + 1;

            if (outIndex == WINDOW_SIZE)
            {
                enoughSamplesOut = true;
                outIndex = 0;
            }

            return outSum / WINDOW_SIZE;
        }

        private IEnumerator updateBand()
        {

            while (true)
            {
                // The counters are treated as running totals, so the difference from the previous
                // reading is the bytes moved since then. The first pass subtracts zero, so its
                // sample is the whole total so far.
                lastBytesInCheck = (NetWorker.BandwidthIn - beginBytesInCheck);
                lastBytesOutCheck = (NetWorker.BandwidthOut - beginBytesOutCheck);
                beginBytesInCheck = (NetWorker.BandwidthIn);
                beginBytesOutCheck = (NetWorker.BandwidthOut);

                _avgIn = getAvgIn(lastBytesInCheck);
                _avgOut = getAvgOut(lastBytesOutCheck);

                // The one-second wait makes each delta read as a per-second rate in the labels.
                yield return new WaitForSeconds(1);
            }
        }

        void Update()
        {
            if(Input.GetKeyDown(KeyCode.F8))
            { 
                visible = !visible;
            }
        }

        void OnGUI()
        {
            if (!IsOwner || !visible)
                return;

            GUILayout.Space(50);

            if (enoughSamplesIn)
            {
                GUILayout.Label(string.Format("Inbound: {0:0.0}KB/sec - Avg:{1:0.0}KB/sec", (lastBytesInCheck / 1024.0f), (_avgIn / 1024.0f)));
            }

            if (enoughSamplesOut)
            {
                GUILayout.Label(string.Format("Outbound: {0:0.0}KB/sec - Avg:{1:0.0}KB/sec", (lastBytesOutCheck / 1024.0f), (_avgOut / 1024.0f)));
            }
        }
    }
}
