// Stand-in for the host game's day clock (TimeOfDay): runs while the ship is landed, and each full hour asks the round
// manager (on the host) for a new batch of enemies.
using UnityEngine;

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    /// <summary>Seconds of day time per hour and hours per day; totalTime is their product.</summary>
    public float lengthOfHours = 60f;
    public int numberOfHours = 15;
    public float globalTimeSpeedMultiplier = 1f;
    public float currentDayTime;
    public int hour;
    public bool currentDayTimeStarted;

    public float totalTime => lengthOfHours * numberOfHours;
    public float normalizedTimeOfDay => totalTime > 0f ? Mathf.Clamp01(currentDayTime / totalTime) : 0f;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void Update()
    {
        var start = StartOfRound.Instance;
        if (!currentDayTimeStarted || start == null || !start.shipHasLanded || start.shipIsLeaving) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier);
        int now = (int)(currentDayTime / lengthOfHours);
        while (hour < now)
        {
            hour++;
            var round = RoundManager.Instance;
            if (round != null && round.IsServer) round.AdvanceHourAndSpawnNewBatchOfEnemies();
        }
    }

    public void ResetDay()
    {
        currentDayTime = 0f;
        hour = 0;
        currentDayTimeStarted = false;
    }

    /// <summary>The clock as the terminal shows it: the day runs from 6 AM.</summary>
    public string ClockText()
    {
        int minutes = 6 * 60 + (int)(normalizedTimeOfDay * 18f * 60f);
        int h = minutes / 60 % 24, m = minutes % 60;
        return $"{(h % 12 == 0 ? 12 : h % 12)}:{m:00} {(h < 12 ? "AM" : "PM")}";
    }
}
