namespace RcmReprotectAgent.Utilities
{
    using System;
    using System.Threading.Tasks.Dataflow;

    /// <summary>
    /// Extension for LinkTo
    /// </summary>

    public static class LinkTowithPropagationExtension
    {
        /// <summary>
        /// Link To with propagation 
        /// </summary>
        /// <typeparam name="T">Generic type T</typeparam>
        /// <param name="source">Source object on which to link</param>
        /// <param name="target">Target object with which to link</param>
        /// <returns>Returns a disposable object</returns>
        public static IDisposable LinkToWithPropagation<T>(this ISourceBlock<T> source, ITargetBlock<T> target)
        {
            // With propagation, completing or faulting the source also completes or faults the
            // target, so a pipeline can be shut down from its head.
            var dataFlowLinkOptions = new DataflowLinkOptions
            {
                PropagateCompletion = true
            };

            // Disposing the returned link detaches the target without completing either block.
            return source.LinkTo(target, dataFlowLinkOptions);
        }
    }
}
