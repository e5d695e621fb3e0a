// Stand-in for TOD_Sky (Time of Day asset; not available here). Keeps the time of day and draws nothing.
using System;
using UnityEngine;

public class TOD_Sky : MonoBehaviour
{
    public static TOD_Sky Instance { get; private set; }

    public TOD_CycleParameters Cycle = new TOD_CycleParameters();

    private void Awake()
    {
        Instance = this;
    }
}

[Serializable]
public class TOD_CycleParameters
{
    public float Hour = 12f;
    public int Day = 1;
    public int Month = 3;
    public int Year = 2000;

    public DateTime DateTime
    {
        get
        {
            return new DateTime(Year, Month, Day).AddHours(Hour);
        }
        set
        {
            Year = value.Year;
            Month = value.Month;
            Day = value.Day;
            Hour = (float)value.TimeOfDay.TotalHours;
        }
    }
}
