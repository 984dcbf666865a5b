using System;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// Hands the events of the server to whoever subscribed, and reports the
    /// exceptions that the server catches.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public static class Manager
    {
        public static event Action<object> Event_published;

        public static void Publish(object published_event)
        {
            Event_published?.Invoke(published_event);
        }

        public static void Catch_exception(Exception error, string caller)
        {
            Console.Error.WriteLine(caller + ": " + error.Message);
        }
    }
}
