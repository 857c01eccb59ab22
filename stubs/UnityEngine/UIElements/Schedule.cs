// Stand-in for the Unity engine: UI Toolkit's element scheduler (schedule.Execute(...).Every/StartingIn/Until), run on unscaled time.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement owner;

        internal Scheduler(VisualElement owner)
        {
            this.owner = owner;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(owner, updateEvent);
            item.Resume();
            return item;
        }
    }

    /// One scheduled callback. It runs from the panel's update (once a frame) while its element is under an
    /// active UIDocument: first when startMs + delayMs has passed, then every intervalMs if set, else once.
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action action;
        long startMs;
        long delayMs;
        long intervalMs;
        long lastRunMs = -1;
        Func<bool> stopCondition;

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
            startMs = NowMs;
        }

        internal static long NowMs => (long)Math.Round(Time.unscaledTime * 1000.0);

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            element.scheduledItems ??= new List<ScheduledItem>();
            if (!element.scheduledItems.Contains(this)) element.scheduledItems.Add(this);
        }

        public void Pause()
        {
            isActive = false;
            element.scheduledItems?.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            Resume();
            startMs = NowMs;
            this.delayMs = delayMs;
            lastRunMs = -1;
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            this.delayMs = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            this.intervalMs = intervalMs;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            this.stopCondition = stopCondition;
            return this;
        }

        /// Runs the callback if it is due at nowMs; drops the item when its stop condition holds or a one-shot ran.
        internal void Tick(long nowMs)
        {
            if (!isActive) return;
            if (stopCondition != null && Guard(stopCondition))
            {
                Pause();
                return;
            }
            long due = lastRunMs < 0 ? startMs + delayMs : lastRunMs + intervalMs;
            if (nowMs < due) return;
            lastRunMs = nowMs;
            if (intervalMs <= 0) Pause();
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static bool Guard(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return true;
            }
        }
    }
}
