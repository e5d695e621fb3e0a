using System;

namespace Assets.Code.Utility
{
    /// <summary>
    /// Tells subscribers which property of its owner changed.
    /// </summary>
    [Serializable]
    public class PropertyNotification
    {
        public event Action<string> OnPropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            if (OnPropertyChanged != null)
            {
                OnPropertyChanged(propertyName);
            }
        }
    }
}
