// Replacement of the client's Ixnevia.Cef.Utils library types GenericCefTaskBase<T> and
// GenericCefTask<T>: CEF tasks that run an action with an argument on the thread they are posted
// to (the client's own library, not in this repository).
using System;
using Xilium.CefGlue;

namespace Ixnevia.Cef.Utils
{
    public class GenericCefTaskBase<T> : CefTask
    {
        private readonly bool m_ReleaseAfterRun;
        private Action<T> m_Action;
        private T m_Argument;

        /// <summary>
        /// With releaseAfterRun the task lets go of the action and the argument once it has run,
        /// so it runs once and keeps nothing alive; without it, it may run again.
        /// </summary>
        public GenericCefTaskBase(Action<T> action, T argument, bool releaseAfterRun)
        {
            m_Action = action;
            m_Argument = argument;
            m_ReleaseAfterRun = releaseAfterRun;
        }

        protected override void Execute()
        {
            var action = m_Action;
            var argument = m_Argument;
            if (m_ReleaseAfterRun)
            {
                m_Action = null;
                m_Argument = default(T);
            }
            action?.Invoke(argument);
        }
    }

    /// <summary>A task that runs its action with its argument once.</summary>
    public class GenericCefTask<T> : GenericCefTaskBase<T>
    {
        public GenericCefTask(Action<T> action, T argument)
            : base(action, argument, true)
        {
        }
    }
}
