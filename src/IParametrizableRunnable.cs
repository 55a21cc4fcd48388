using BraroTec.ProcessingService.TaskDefinitions;

namespace BraroTec.ProcessingService.Core
{
    /// <summary>
    /// T is covariant, so an implementation with a derived parameter type still matches the
    /// IParametrizableRunnable&lt;TaskParameters&gt; checks.
    /// </summary>
    public interface IParametrizableRunnable<out T> : IRunnable where T : TaskParameters
    {
        /// <summary>
        ///     Conveys that the parameters have been changed since <see cref="IRunnable.Process"/> has been invoked for the last time.
        /// </summary>
        event System.EventHandler ParametersChanged;

        /// <summary>
        ///     Sets the properties on the <see cref="IRunnable"/> according to the <see cref="TaskParameters"/> that are provided.
        /// </summary>
        /// <param name="parameters">The new values for the initial <see cref="IRunnable"/>.</param>
        void FromParameters(TaskParameters parameters);

        /// <summary>
        ///     Gets the current parameters of an <see cref="IRunnable"/> instance.
        /// </summary>
        /// <returns>The parameters provided as:
        ///     <typeparamref name="T"/>.
        /// </returns>
        T ToParameters();
    }
}
