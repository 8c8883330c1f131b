/*
 * Reports named events with a parameter dictionary and an optional exception, and reports
 * standalone exceptions.
 */
using System;
using System.Collections.Generic;

namespace Selvaro.Interface
{
    public interface IFirebaseEventTracker
    {
        void SendEvent(string eventId, IDictionary<string, object> parameters, Exception? exception = null);
        void SendException(Exception exception);
    }
}
