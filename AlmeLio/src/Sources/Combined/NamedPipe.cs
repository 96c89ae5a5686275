/*
 * Creates a DVR bound to a fresh GUID as its pipe name and forwards Start, Stop and IsRunning to
 * it; callers read the chosen name from PipeName.
 */
using AlmeLio.Utilities;
using System;
using System.IO.Pipes;

namespace AlmeLio.Sources.Combined
{
    public class NamedPipe
    {

        public NamedPipe(string host, int port, int channel, string username, string password, Enums.DVRModel model)
        {
            // A new GUID per instance keeps pipe names distinct.
            PipeName = Guid.NewGuid().ToString();
            DVR = new DVR(host, PipeName, username, password, model, channel, port);
        }
        public string PipeName;
        public DVR DVR;


        public void Stop()
        {
            DVR.Stop();
        }
        public void Start()
        {
            DVR.Start();
        }
        public bool IsRunning
        {
            get
            {
                return DVR.Running;
            }
        }
    }


}
