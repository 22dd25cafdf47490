/*
 * Contract for acting on an exception, with a generic form narrowed to one exception type.
 */
using System;

namespace Pridavex.AuthAnvil.AgentServices.Diagnostics
{
    public interface IExceptionExpander
    {
        void Expand(Exception exception);
    }

    public interface IExceptionExpander<T>: IExceptionExpander where T: Exception
    {
        void Expand(T exception);
    }
}
