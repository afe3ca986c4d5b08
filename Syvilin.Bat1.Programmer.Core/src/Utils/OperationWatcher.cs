/*
 * Holds the progress and description of a long operation and raises an event on every assignment
 * to either, even when the value is unchanged. Handlers run synchronously on the thread doing the
 * assignment. Only subclasses can set Description, and StartTime is a plain property that raises
 * no event.
 */
using System;

namespace Syvilin.Bat1.Programmer.Core.Utils
{
    public class OperationWatcher
    {
        private double progress;
        private string description;

        public DateTime StartTime { get; set; }

        public event EventHandler<double> ProgressChanged;
        public event EventHandler<string> DescriptionChanged;

        public double Progress
        {
            get
            {
                return progress;
            }

            set
            {
                progress = value;
                InvokeProgressChanged();
            }
        }

        public string Description
        {
            get
            {
                return description;
            }

            protected set
            {
                description = value;

                InvokeDescriptionChanged();
            }
        }

        private void InvokeDescriptionChanged()
        {
            Invoke(DescriptionChanged, Description);
        }

        private void InvokeProgressChanged()
        {
            Invoke(ProgressChanged, Progress);
        }

        /// <summary>
        /// With no subscribers the handler is null and nothing is raised.
        /// </summary>
        protected void Invoke<T>(EventHandler<T> handler, T param)
        {
            handler?.Invoke(this, param);
        }
    }
}
