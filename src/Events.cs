using System.Collections.Generic;

namespace Server.Events
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// The com ports that the link found, published when it is made.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public class ServerSettingEvent
    {
        public List<string> Server_com_ports;
    }

    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// The progress of a process, in percent, with a text for the user.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public class UpdateProgressBarEvent
    {
        public GlobalVariables.ProcesState Proces_state;
        public double Progress;
        public string Text;

        public UpdateProgressBarEvent(GlobalVariables.ProcesState proces_state, double progress, string text)
        {
            Proces_state = proces_state;
            Progress = progress;
            Text = text;
        }
    }
}
