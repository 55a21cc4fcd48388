/*
 * Base for runnables driven by a parameters object of type T. FromParameters stores the parameters
 * and raises ParametersChanged, and subclasses implement Process and report Progress.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using BraroTec.ProcessingService.TaskDefinitions;

namespace BraroTec.ProcessingService.Core
{
    [Serializable]
    public abstract class RunnableBase<T> : IParametrizableRunnable<T> 
        where T : TaskParameters
    {
        /// <summary>
        /// Event fields are excluded from serialization, so a serialized copy carries no
        /// subscribers.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler ParametersChanged;
        [field: NonSerialized]
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        private int progress;
        public int TaskId { get; set; }

        /// <summary>
        /// Progress between 0 - 100.
        /// </summary>
        public int Progress
        {
            get => progress;
            protected set
            {
                // Progress only rises and is capped at 100. From 40, setting 30 is ignored and
                // setting 150 gives 100; each rise raises ProgressChanged.
                value = Math.Min(value, 100);
                if(value > progress)
                {
                    progress = value;
                    ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(value, null));
                }
            }
        }

        [DataMember]
        protected T Parameters { get; private set; }

        public void FromParameters(TaskParameters parameters)
        {
            // A parameters object of another type throws InvalidCastException here.
            Parameters = (T)parameters;
            ParametersChanged?.Invoke(this, EventArgs.Empty);
        }

        public T ToParameters()
        {
            return Parameters;
        }

        public abstract object Process(CancellationToken token);
    }
}
