/*
 * Every checkIntervalSeconds of unscaled time, Update asks ObjectiveDefinitions about each step's
 * objective, adds the met ones to a set, then moves past each leading step whose objective is in
 * that set, and ShowStep shows only the current step's panel. Steps may be met out of order: a
 * later objective met early is kept and skipped over as soon as the steps before it are done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Tutorial
{
    /// <summary>
    /// The tutorial's UI partner: shows one step panel at a time, moving on when the step's objective is met,
    /// and records every objective completed so far.
    /// </summary>
    public class TutorialSequence : MonoBehaviour
    {
        [Serializable]
        public class Step
        {
            public GameObject panel;
            public TutorialObjective objective;
        }

        [SerializeField]
        private Step[] steps = new Step[0];
        [SerializeField]
        private float checkIntervalSeconds = 0.5f;

        private readonly HashSet<TutorialObjective> objectives = new HashSet<TutorialObjective>();
        /// <summary>
        /// Index into steps; once it equals steps.Length the tutorial is over and no panel is
        /// shown.
        /// </summary>
        private int currentStep;
        private float elapsed;

        public HashSet<TutorialObjective> Objectives
        {
            get { return objectives; }
        }

        private void OnEnable()
        {
            ShowStep();
        }

        private void Update()
        {
            // Unscaled time keeps the checks running even when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            if (elapsed < checkIntervalSeconds)
                return;

            // Reset to zero rather than reduced by the interval, so each check starts a fresh
            // interval.
            elapsed = 0f;
            foreach (var step in steps)
            {
                // Objectives are never removed from the set, so a recorded one is not asked about
                // again.
                if (!objectives.Contains(step.objective) && ObjectiveDefinitions.GetObjective(step.objective).IsComplete)
                    objectives.Add(step.objective);
            }

            // Example: if steps 0 and 1 are both met in one check, currentStep goes from 0 to 2 in
            // this Update.
            while (currentStep < steps.Length && objectives.Contains(steps[currentStep].objective))
            {
                currentStep++;
                ShowStep();
            }
        }

        private void ShowStep()
        {
            for (var i = 0; i < steps.Length; i++)
            {
                // Null panels are skipped; once currentStep is past the last step, no index
                // matches and every panel is hidden.
                if (steps[i].panel != null)
                    steps[i].panel.SetActive(i == currentStep);
            }
        }
    }
}
