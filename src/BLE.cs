using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Server
{
    //*******************************************************************************
    //*******************************************************************************
    /// <summary>
    /// This class represents com port singelton class which implemet the service
    /// communication interface. it is responsibe for exclusive open and close and
    /// read and write operations in order to implement atomic actions as required
    /// by serial port topoplogy.
    /// </summary>
    //*******************************************************************************
    //*******************************************************************************
    public class BLE : ComPort
    {
        //======================================================
        //======================================================
        /// <param name="incoming_byte_auto_reset_event"></param>
        /// <summary>
        /// This is a singelton wrapper of SerialPort class
        /// </summary>
        //======================================================
        //======================================================
        public BLE(AutoResetEvent incoming_byte_auto_reset_event)
            : base(incoming_byte_auto_reset_event)
        {
            // Starts empty so Scan returns an empty list, not null, when no scan reply has arrived
            // yet.
            Robot_ble_list = new List<string>();
            // Bytes go to the base handler until Scan sets this flag, and Connect clears it again.
            Search_enable = false;
        }

        //======================================================
        //======================================================
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <summary>
        /// This method is the event handler for raw data read event (char)
        /// </summary>
        //======================================================
        //======================================================
        public override void Incoming_Handler(
            object sender,
            SerialDataReceivedEventArgs e)
        {
            // Any failure here is passed to Manager.Catch_exception, so a bad chunk of data never
            // escapes the serial event thread.
            try
            {
                if (Search_enable)
                {
                    // The list is rebuilt on every data event from all the reply text since Scan,
                    // so a reply split across several events keeps every name.
                    Robot_ble_list = new List<string>();

                    // While scanning, the reply is read as text here and the base handler never
                    // sees these bytes.
                    SerialPort Current_Port = sender as SerialPort;

                    string data = Scan_reply += Current_Port.ReadExisting();

                    // Replies are comma separated, and each field may hold one robot name.
                    foreach (string d in data.Split(',').ToList())
                    {
                        try
                        {
                            // A robot name is taken as the six characters starting at "Mo". A
                            // field with no "Mo" gives IndexOf -1, and a field too short for six
                            // characters throws. Either way the inner catch skips that field.
                            string temp = d.Substring(d.IndexOf("Mo"), 6);

                            if (temp != null)
                            {
                                // Names holding "??" are dropped, and so are names already in the
                                // list.
                                if (!Robot_ble_list.Contains(temp) && !temp.Contains("??"))
                                {
                                    Robot_ble_list.Add(temp);
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    // The Contains check above already removes repeats, so this Distinct changes
                    // nothing in the result.
                    Robot_ble_list = Robot_ble_list.Distinct().ToList();
                }
                else
                {
                    // With scanning off, incoming bytes follow the normal ComPort path.
                    base.Incoming_Handler(sender, e);
                }
            }
            catch (Exception error)
            {
                Manager.Catch_exception(error, "Incoming_Handler");
            }
        }

        //======================================================
        //======================================================
        /// <summary>
        /// This method scan all available ble robots
        /// </summary>
        //======================================================
        //======================================================
        public List<string> Scan()
        {
            try
            {
                // This must be set before the write so the reply is caught by the scan branch of
                // Incoming_Handler.
                Scan_reply = string.Empty;
                Search_enable = true;

                // The buffer is six bytes but only five are filled, so the last byte stays zero
                // and is sent too.
                byte[] pck = new byte[6];

                Encoding.ASCII.GetBytes(
                    "$SCAN",
                    0,
                    5,
                    pck,
                    0);

                Try_open();

                // The results of open and write are not checked. If either fails, the sleep still
                // runs and the current list is returned.
                Write(pck, 0, 6);

                // The reply is collected on the serial event thread during this fixed five second
                // wait. The list is returned as it stands when the wait ends.
                Thread.Sleep(5000);
            }
            catch (Exception error)
            {
                Manager.Catch_exception(error, "Scan");
            }

            // This is the live field, not a copy. A later data event can replace it while the
            // caller holds the old list.
            return Robot_ble_list;
        }

        //======================================================
        //======================================================
        /// <param name="robot_name"></param>
        /// <summary>
        /// This method connect to desired robot
        /// </summary>
        //======================================================
        //======================================================
        public override void Connect(string robot_name)
        {
            // Scanning is turned off first, so the connect reply and later traffic go to the base
            // handler.
            Search_enable = false;

            byte[] pck = Encoding.ASCII.GetBytes("$CONNECT " + robot_name);

            Write(pck, 0, pck.Length);

            // The 50 ms pause gives the bridge a short gap after the connect command. No reply is
            // waited for.
            Thread.Sleep(50);
        }

        //======================================================
        //======================================================
        /// <summary>
        /// This method disconnect from the robot
        /// </summary>
        //======================================================
        //======================================================
        public void Disconnect()
        {
            byte[] pck = Encoding.ASCII.GetBytes("$DISCONNECT");

            Write(pck, 0, pck.Length);
        }

        //======================================================
        //======================================================
        /// <summary>
        /// This method terminate the bluetooth java script
        /// </summary>
        //======================================================
        //======================================================
        public void Terminate()
        {
            byte[] pck = Encoding.ASCII.GetBytes("$TERMINATE");

            Write(pck, 0, pck.Length);
        }

        //******************************************************
        // Constatns
        //******************************************************
        public const string BLE_JAVASCRIPT_BAT_FILE =
            "C:/RenbeLio/Robotools/Project/Files/Robotools Ble/synodor_ble_service.bat";
        /// <summary>
        /// This is a fixed COM port name used for the bridge.
        /// </summary>
        public const string BLE_FIXED_COMPORT = "COM101";

        //******************************************************
        // Global Variables
        //******************************************************
        public bool Search_enable;
        public List<string> Robot_ble_list;
        /// <summary>
        /// The text of the scan reply received so far.
        /// </summary>
        private string Scan_reply;
    }
}
