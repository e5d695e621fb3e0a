// Stand-in for TOD_Time (Time of Day asset; not available here). Moves the sky's hour on with game time.
using UnityEngine;

namespace TOD
{
    public class TOD_Time : MonoBehaviour
    {
        public float DayLengthInMinutes = 30f;
        public bool ProgressTime = true;

        private void Update()
        {
            var sky = GetComponent<TOD_Sky>();
            if (sky == null)
            {
                sky = TOD_Sky.Instance;
            }
            if (!ProgressTime || sky == null || DayLengthInMinutes <= 0f)
            {
                return;
            }
            sky.Cycle.DateTime = sky.Cycle.DateTime.AddHours(Time.deltaTime / (DayLengthInMinutes * 60f) * 24f);
        }
    }
}
