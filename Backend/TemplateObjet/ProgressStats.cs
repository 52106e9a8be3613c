using System.Collections.Generic;

namespace TemplateObjet
{
    /// <summary>
    /// The steps of a job and its overall progression; each change of the progression is told to
    /// ChangeGeneralProgression.
    /// </summary>
    public class ProgressStats
    {
        public class Step
        {
            internal Step(string title)
            {
                Title = title;
            }

            public string Title { get; }
        }

        public delegate void ChangeGeneralProgressionEventHandler(ProgressStats stat, int perc);

        public event ChangeGeneralProgressionEventHandler ChangeGeneralProgression;

        private readonly List<Step> _Steps = new List<Step>();

        public int CurrentStepIndex { get; private set; }

        public int NbSteps => _Steps.Count;

        public Step this[int index] => _Steps[index];

        public void ClearSteps()
        {
            _Steps.Clear();
            CurrentStepIndex = 0;
        }

        /// <summary>
        /// Starts a new step, which becomes the current one.
        /// </summary>
        public void AddStep(string title)
        {
            _Steps.Add(new Step(title));
            CurrentStepIndex = _Steps.Count - 1;
        }

        public void SetGeneralProgression(int percent)
        {
            ChangeGeneralProgression?.Invoke(this, percent);
        }
    }
}
