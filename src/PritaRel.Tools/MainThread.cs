namespace PritaRel.Tools
{
    using System;
    using System.Threading;

    /// <summary>
    /// The thread that builds it, the GUI thread, and the means to run work there from any
    /// thread.
    /// </summary>
    public class MainThread
    {
        private readonly Action<Action> m_post;
        private readonly Thread m_thread = Thread.CurrentThread;

        /// <param name="x_post">Queues an action to run on the main thread.</param>
        public MainThread(Action<Action> x_post)
        {
            m_post = x_post;
        }

        /// <summary>
        /// Runs x_func on the main thread and gives its result: at once on the main thread, else
        /// queued there while the calling thread waits.
        /// </summary>
        public T Invoke<T>(Func<T> x_func)
        {
            if (Thread.CurrentThread == m_thread)
                return x_func();
            T l_result = default(T);
            using (var l_done = new ManualResetEventSlim())
            {
                m_post(() =>
                {
                    try
                    {
                        l_result = x_func();
                    }
                    finally
                    {
                        l_done.Set();
                    }
                });
                l_done.Wait();
            }
            return l_result;
        }
    }
}
