using System;

namespace AlmeLio.PTZController.Providers
{
    //From VISCA Command Reference Table
    //IF_CLEAR Command and reply
    internal class IFCLEARCommand : Command
    {
        public override byte[] RawSerialData
        {
            get
            {
                byte[] rawData;
                rawData = new byte[5]
                {
                    0x80,                   //Packet Start
                    0x00,                   //Address
                    0x00,                   //Command 1st byte
                    0x00,                   //Command 2nd byte
                    0xFF,                   //Packet End
                };

                // The camera number is ORed into the start byte, so camera 1 gives 0x81. Any bit
                // it sets above the low bits also changes the 0x80 marker.
                rawData[0] |= (byte)CommandCameraNum;

                // These bytes are assigned after the array is built, so the values here decide the
                // packet and the initializer zeros are only placeholders.
                rawData[1] = 0x01;          //Command Packet
                rawData[2] = 0x00;          //IF_CLEAR defining category
                rawData[3] = 0x01;          //IF_CLEAR command code   
                return rawData;
            }
        }

        //Create a new Visca Command for sending out to a serial port
        public IFCLEARCommand(int cameraNumber, ViscaCamera limitCheckCamera) : base(cameraNumber, limitCheckCamera)
        {

        }

        //Deep copy constructor
        public IFCLEARCommand(IFCLEARCommand rhs) : base(rhs) { }

        //Equals override allows parameter comparison
        public override bool Equals(Object obj)
        {
            //Object is nullable
            if (obj == null)
                return false;

            //Must be the correct child type
            if (typeof(IFCLEARCommand) != obj.GetType())
                return false;

            // The GetType check above already rules out subclasses, so this cast only fails if
            // that check changes.
            IFCLEARCommand tmpCommand = obj as IFCLEARCommand; //Safe Cast

            //Invalid cast
            if (tmpCommand == null)
                return false;

            // The base comparison receives a plain Command built from the other instance, not the
            // instance itself.
            return base.Equals(new Command(tmpCommand)); //Compare all the base parmaeters
        }

        //Simple ToString() version for general logging
        public override string ToString()
        {
            // The log name differs from the class name, so a search for IF_CLEAR in the logs will
            // not find it.
            return "EMERGENCY STOP";
        }

        //ToStringDetail()
        public override string ToStringDetail()
        {
            return base.ToStringDetail();
        }
    }

    //VISCA Pan/Tilt Jog Command
    internal class PanTiltJogCommand : Command
    {
        private double directionRad; //Store pan/tilt direction in rad
        private int panTiltSpeed; //Stores absolute maximum pan/tilt speed in hardware speed

        public double DirectionRad
        {
            get { return directionRad; }
            set
            {
                // The range ±π is inclusive and nothing wraps, so 270° throws instead of becoming
                // −90°.
                if (value > Math.PI || value < -Math.PI) //Convention is that range is -180-180 degrees
                    throw new System.ArgumentException("Invalid direction for jog of pan/tilt drive");

                directionRad = value;
            }
        }

        public double DirectionDeg
        {
            // This is derived on every read. Setting the value converts it to radians and goes
            // through the ±π check.
            get { return DirectionRad * (180 / Math.PI); }
            set { DirectionRad = value * (Math.PI / 180); }
        }

        public int PanTiltSpeed
        {
            get { return panTiltSpeed; }
            set
            {
                if (value < CommandLimitCheckCamera.HardwareMinimumPanTiltSpeed || value > CommandLimitCheckCamera.HardwareMaximumPanTiltSpeed)
                {
                    throw new System.ArgumentException("Invalid speed for pan/tilt drive");
                }
                panTiltSpeed = value;
            }
        }

        public int PanSpeed
        {
            // Rounded from polar form. For example, direction 90° and speed 10 give cos ≈ 6e-17,
            // which rounds to 0, so the jog is pure tilt.
            get { return (int)Math.Round(Math.Cos(DirectionRad) * PanTiltSpeed); }
            set
            {
                try
                {
                    // Keeps the current tilt and solves for the new magnitude and angle. For
                    // example, tilt 3 with pan 4 gives speed 5 at about 0.6435 rad (36.87°).
                    double newDirection = Math.Atan2(TiltSpeed, value);
                    int newSpeed = (int)Math.Round(Math.Sqrt(Math.Pow(value, 2) + Math.Pow(TiltSpeed, 2)));

                    // Speed is set before direction, so a magnitude outside the hardware limits
                    // throws while the direction is still unchanged. Atan2 always returns a value
                    // within ±π, so the direction setter never rejects it.
                    PanTiltSpeed = newSpeed;
                    DirectionRad = newDirection;
                }
                catch
                {
                    throw new System.ArgumentException("Invalid speed for pan/tilt drive");
                }
            }
        }

        public int TiltSpeed
        {
            get { return (int)Math.Round(Math.Sin(DirectionRad) * PanTiltSpeed); }
            set
            {

                try
                {
                    // Reads PanSpeed, which is rounded from the current state, before anything
                    // changes. Repeated set calls can therefore drift by rounding. For example,
                    // pan 1 with tilt 1 stores speed round(1.414) = 1.
                    double newDirection = Math.Atan2(value, PanSpeed);
                    int newSpeed = (int)Math.Round(Math.Sqrt(Math.Pow(PanSpeed, 2) + Math.Pow(value, 2)));

                    PanTiltSpeed = newSpeed;
                    DirectionRad = newDirection;
                }
                catch
                {
                    throw new System.ArgumentException("Invalid speed for pan/tilt drive");
                }
            }
        }

        /// <summary>
        /// Each read builds a new array, so a caller may change the returned bytes without
        /// affecting this command or later reads.
        /// </summary>
        public override byte[] RawSerialData
        {
            get
            {
                // The limits are read again at packet time, so a speed accepted earlier still
                // throws here if the limit camera no longer allows it.
                if (panTiltSpeed < CommandLimitCheckCamera.HardwareMinimumPanTiltSpeed || panTiltSpeed > CommandLimitCheckCamera.HardwareMaximumPanTiltSpeed)
                    throw new System.ArgumentException("Pan/Tilt Jog Command outside speed limits!");

                byte[] rawData;
                rawData = new byte[9]
                {
                    0x80,           //Packet Start
                    0x01,           //Command Packet
                    0x06,           //Pan/Tilt Drive Packet
                    0x01,           //Command                       (1)
                    0x00,           //Pan Speed in hardware counts  (2)
                    0x00,           //Tilt Speed in Hardware counts (3)
                    0x00,           //Left(LS0x01)/Right(MSB0x01)   (4)
                    0x00,           //Up(LSB0x01)/Down(MSB0x01)     (5)
                    0xFF,           //Packet End
                };
                rawData[0] |= (byte)CommandCameraNum; //Overwrite the 0 in the Packet Start

                // The magnitudes come from the rounded getters, and the signs are encoded
                // separately in bytes 6 and 7.
                rawData[4] = (byte)Math.Abs(PanSpeed);
                rawData[5] = (byte)Math.Abs(TiltSpeed);

                // Positive pan gives 0x02, negative gives 0x01, and zero gives 0x03. At direction
                // 0° the jog is pure positive pan. At 180° it is negative pan.
                if (PanSpeed > 0)
                    rawData[6] = 0x02;                          //LSB Pan Direction: Right
                else if (PanSpeed < 0)
                    rawData[6] = 0x01;                          //MSB Pan Direction: Left
                else
                    rawData[6] = 0x03;                          //LSB/MSB Pan Direction: Stop

                // Positive tilt gives 0x01, negative gives 0x02, and zero gives 0x03, so at 90°
                // only byte 7 selects a direction and pan is 0x03.
                if (TiltSpeed > 0)
                    rawData[7] = 0x01;                          //LSB Tilt Direction: Up
                else if (TiltSpeed < 0)
                    rawData[7] = 0x02;                          //MSB Tilt Direction: Down
                else
                    rawData[7] = 0x03;                          //LSB/MSB Tilt Direction: Stop

                return rawData;
            }
        }

        //Create a new Visca Command for sending out to a serial port using default value for speed
        public PanTiltJogCommand(int cameraNumber, ViscaCamera limitCheckCamera, int? speed = null, double directionInDegrees = 0) : base(cameraNumber, limitCheckCamera)
        {

            // Speed is validated here against the limit camera. When no speed is given, the
            // camera's default is used.
            if (speed != null)
                PanTiltSpeed = (int)speed;
            else
                PanTiltSpeed = CommandLimitCheckCamera.DefaultPanTiltSpeed;

            // The default of 0° means pure positive pan.
            DirectionDeg = directionInDegrees;
        }

        //Deep copy constructor
        public PanTiltJogCommand(PanTiltJogCommand rhs) : base(rhs)
        {
            // The copy goes through the setters, so the values are checked again against this
            // command's limits and can throw.
            this.DirectionRad = rhs.DirectionRad;
            this.PanTiltSpeed = rhs.PanTiltSpeed;
        }

        //Equals override allows parameter comparison
        public override bool Equals(Object obj)
        {
            //Object is nullable
            if (obj == null)
                return false;

            //Must be the correct child type
            if (typeof(PanTiltJogCommand) != obj.GetType())
                return false;

            PanTiltJogCommand tmpCommand = obj as PanTiltJogCommand; //Safe Cast

            //Invalid cast
            if (tmpCommand == null)
                return false;

            // Direction is compared exactly as a double, so π and −π are unequal even though they
            // are the same heading.
            return (base.Equals(new Command(tmpCommand)) && DirectionRad == tmpCommand.DirectionRad && PanTiltSpeed == tmpCommand.PanTiltSpeed); //Compare all the base and derived paramters
        }

        //Create a deep copy of this PanTiltJogCommand
        public void DeepClone(PanTiltJogCommand rhs)
        {
            // The base part is copied first. If a setter below throws, the base fields are already
            // overwritten.
            base.DeepClone(rhs);
            this.DirectionRad = rhs.DirectionRad;
            this.PanTiltSpeed = rhs.PanTiltSpeed;
        }

        //Simple ToString() version for general logging
        public override string ToString()
        {
            return "PAN/TILT JOG";
        }

        //ToStringDetail()
        public override string ToStringDetail()
        {
            // The direction is logged in degrees, converted from the stored radians.
            return base.ToStringDetail() + " Direction(Degrees):" + DirectionDeg.ToString() + " Pan/TiltSpeed:" + PanTiltSpeed.ToString();
        }
    }

    //VISCA Stop Pan/Tilt Jog Command
    //Needs its own subclass because it doesn't have all the paramters for clean look and feel reasons
    internal class PanTiltStopJogCommand : Command
    {
        public override byte[] RawSerialData
        {
            get
            {
                byte[] rawData;
                // This is the same layout as a pan/tilt jog, but with 0x03 in both direction
                // bytes. The speed bytes still have to be present to keep the nine-byte length.
                rawData = new byte[9]
                {
                    0x80,                   //Packet Start
                    0x01,                   //Command Packet
                    0x06,                   //Pan/Tilt Drive Packet
                    0x01,                   //jog command                       (1)
                    0x02,                   //Pan Speed in hardware counts      (2) (Ignored)
                    0x02,                   //Tilt Speed in Hardware counts     (3) (Ignored)
                    0x03,                   //Left(LS0x01)/Right(MSB0x01)       (4) (Stop)
                    0x03,                   //Up(LSB0x01)/Down(MSB0x01)         (5) (Stop)
                    0xFF                    //Packet End
                };
                rawData[0] |= (byte)CommandCameraNum; //Overwrite the 0 in the Packet Start
                return rawData;
            }
        }

        //Create a new Visca Command for sending out to a serial port
        public PanTiltStopJogCommand(int cameraNumber, ViscaCamera limitCheckCamera) : base(cameraNumber, limitCheckCamera)
        {

        }

        //Deep copy constructor
        public PanTiltStopJogCommand(PanTiltStopJogCommand rhs) : base(rhs) { }

        //Equals override allows parameter comparison
        public override bool Equals(Object obj)
        {
            //Object is nullable
            if (obj == null)
                return false;

            //Must be the correct child type
            if (typeof(PanTiltStopJogCommand) != obj.GetType())
                return false;

            PanTiltStopJogCommand tmpCommand = obj as PanTiltStopJogCommand; //Safe Cast

            //Invalid cast
            if (tmpCommand == null)
                return false;

            return base.Equals(new Command(tmpCommand)); //Compare all the base parmaeters
        }

        //Simple ToString() version for general logging
        public override string ToString()
        {
            return "PAN/TILT STOP JOG";
        }

        //ToStringDetail()
        public override string ToStringDetail()
        {
            return base.ToStringDetail();
        }
    }

    //VISCA Pan/Tilt Inquiry Command
    //Needs its own subclass because it doesn't have all the paramters for clean look and feel reasons
    internal class PanTiltInquiryCommand : Command
    {
        public override byte[] RawSerialData
        {
            get
            {
                byte[] rawData;
                // Byte 1 is 0x09, which marks an inquiry, while commands carry 0x01.
                rawData = new byte[5]
                {
                    0x80,                   //Packet Start
                    0x09,                   //Command Inquiry Packet
                    0x06,                   //Pan/Tilt Drive Packet
                    0x12,                   //Inquiry code                    (1)
                    0xFF                    //Packet End
                };
                rawData[0] |= (byte)CommandCameraNum; //Overwrite the 0 in the Packet Start
                return rawData;
            }
        }

        //Create a new Visca Command for sending out to a serial port
        public PanTiltInquiryCommand(int cameraNumber, ViscaCamera limitCheckCamera) : base(cameraNumber, limitCheckCamera)
        {

        }
        //Deep copy constructor
        public PanTiltInquiryCommand(PanTiltInquiryCommand rhs) : base(rhs) { }

        //Equals override allows parameter comparison
        public override bool Equals(Object obj)
        {
            //Object is nullable
            if (obj == null)
                return false;

            //Must be the correct child type
            if (typeof(PanTiltInquiryCommand) != obj.GetType())
                return false;

            PanTiltInquiryCommand tmpCommand = obj as PanTiltInquiryCommand; //Safe Cast

            //Invalid cast
            if (tmpCommand == null)
                return false;

            return base.Equals(new Command(tmpCommand)); //Compare all the base paramters
        }

        //Simple ToString() version for general logging
        public override string ToString()
        {
            return "PAN/TILT INQUIRY";
        }

        //ToStringDetail()
        public override string ToStringDetail()
        {
            return base.ToStringDetail();
        }
    }

    //VISCA Zoom Jog
    internal class ZoomJogCommand : Command
    {
        //General properties
        public ZOOM_DIRECTION Direction { get; set; }

        //Internal representation of speed
        private int zoomSpeed; //Stores zoom speed in Hardware speed

        //Converts hardware speed to a given percentage between max and min
        public int ZoomSpeed
        {
            get { return zoomSpeed; }
            set
            {
                if (value < CommandLimitCheckCamera.HardwareMinimumZoomSpeed || value > CommandLimitCheckCamera.HardwareMaximumZoomSpeed)
                    throw new System.ArgumentException("Invalid speed for zoom drive");

                zoomSpeed = value;
            }
        }

        //When read, will generate the proper visca packet for writing to NTP-1080
        public override byte[] RawSerialData
        {
            get
            {
                // As with pan/tilt, the limits are re-read at packet time rather than trusted from
                // when the speed was set.
                if (zoomSpeed < CommandLimitCheckCamera.HardwareMinimumZoomSpeed || zoomSpeed > CommandLimitCheckCamera.HardwareMaximumZoomSpeed)
                    throw new System.ArgumentException("Zoom Jog Command outside speed limits!");

                // NONE is accepted by the Direction property and only rejected when a packet is
                // requested.
                if (Direction == ZOOM_DIRECTION.NONE)
                    throw new System.ArgumentException("Zoom Jog Command can't have a direction of 'none'!");

                byte[] rawData;
                rawData = new byte[6]
                {
                    0x80,                   //Packet Start
                    0x01,                   //Command Packet
                    0x04,                   //Zoom Drive Packet
                    0x07,                   //Command
                    0x00,                   // If direction=in, [Direction Bit:Reserved][Speed 3bits, 000(slow)-111(fast)]
                                            // If direction=out,[Direction Bit:Reserved][Speed 3bits, 000(slow)-111(fast)]
                    0xFF                    //Packet End
                };
                rawData[0] |= (byte)CommandCameraNum; //Overwrite the 0 in the Packet Start

                //Account for direction 
                if (Direction == ZOOM_DIRECTION.IN)
                    rawData[4] = (byte)(0x20 | ZoomSpeed); //Zoom In - 0 followed by 3 reserved bits (refer to VISCA Reference) followed by 3 bit hardware speed
                else
                    rawData[4] = (byte)(0x30 | ZoomSpeed); //Zoom Out - 0 followed by 3 reserved bits (refer to VISCA Reference) followed by 3 bit hardware speed

                return rawData;
            }
        }

        //Create a new Visca Command for sending out to a serial port using default value for speed
        public ZoomJogCommand(int cameraNumber, ViscaCamera limitCheckCamera, int? speed = null, ZOOM_DIRECTION d = ZOOM_DIRECTION.OUT) : base(cameraNumber, limitCheckCamera)
        {
            // When no speed is given, the camera default is used. The default direction is OUT,
            // never NONE.
            if (speed != null)
                ZoomSpeed = (int)speed;
            else
                ZoomSpeed = CommandLimitCheckCamera.DefaultZoomSpeed;

            Direction = d;
        }

        //Deep copy constructor
        public ZoomJogCommand(ZoomJogCommand rhs) : base(rhs)
        {
            // The copy goes through the ZoomSpeed setter, so the limits are checked again.
            this.Direction = rhs.Direction;
            this.ZoomSpeed = rhs.ZoomSpeed;
        }

        //Equals override allows parameter comparison
        public override bool Equals(Object obj)
        {
            //Object is nullable
            if (obj == null)
                return false;

            //Must be the correct child type
            if (typeof(ZoomJogCommand) != obj.GetType())
                return false;

            ZoomJogCommand tmpCommand = obj as ZoomJogCommand; //Safe Cast

            //Invalid cast
            if (tmpCommand == null)
                return false;

            return (base.Equals(new Command(tmpCommand)) && this.ZoomSpeed == tmpCommand.ZoomSpeed && this.Direction == tmpCommand.Direction); //Compare all the base and derived paramters
        }

        //Create a deep copy of this ZoomJogCommand
        public void DeepClone(ZoomJogCommand rhs)
        {
            // The base part is copied first, so a throw from the ZoomSpeed setter leaves a partly
            // copied object.
            base.DeepClone(rhs);
            this.Direction = rhs.Direction;
            this.ZoomSpeed = rhs.ZoomSpeed;
        }

        //Simple ToString() version for general logging
        public override string ToString()
        {
            return "ZOOM JOG";
        }

        //ToStringDetail()
        public override string ToStringDetail()
        {
            string dirStr;
            // Any value other than IN or OUT is logged as NONE, which can happen because Direction
            // is never validated when set.
            if (Direction == ZOOM_DIRECTION.IN)
                dirStr = "IN";
            else if (Direction == ZOOM_DIRECTION.OUT)
                dirStr = "OUT";
            else
                dirStr = "NONE";

            return base.ToStringDetail() + " ZoomDirection:" + dirStr + " ZoomSpeed:" + ZoomSpeed.ToString();
        }
    }

    //VISCA Zoom Stop Jog
    internal class ZoomStopJogCommand : Command
    {
        public override byte[] RawSerialData
        {
            get
            {
                byte[] rawData;
                // This is the zoom jog layout with 0x00 in byte 4, so no direction nibble and no
                // speed are sent.
                rawData = new byte[6]
                {
                    0x80,                   //Packet Start
                    0x01,                   //Command Packet
                    0x04,                   //Zoom Drive Packet
                    0x07,                   //Command
                                            // If direction=in, [Direction Bit:Reserved][Speed 3bits, 000(slow)-111(fast)]
                                            // If direction=out,[Direction Bit:Reserved][Speed 3bits, 000(slow)-111(fast)]
                    0x00,
                    0xFF                    //Packet End
                };
                rawData[0] |= (byte)CommandCameraNum; //Overwrite the 0 in the Packet Start
                return rawData;
            }
        }

        //Create a new Visca Command for sending out to a serial port
        public ZoomStopJogCommand(int cameraNumber, ViscaCamera limitCheckCamera) : base(cameraNumber, limitCheckCamera)
        {

        }
        //Deep copy constructor
        public ZoomStopJogCommand(ZoomStopJogCommand rhs) : base(rhs) { }

        //Equals override allows parameter comparison
        public override bool Equals(Object obj)
        {
            //Object is nullable
            if (obj == null)
                return false;

            //Must be the correct child type
            if (typeof(ZoomStopJogCommand) != obj.GetType())
                return false;

            ZoomStopJogCommand tmpCommand = obj as ZoomStopJogCommand; //Safe Cast

            //Invalid cast
            if (tmpCommand == null)
                return false;

            return base.Equals(new Command(tmpCommand)); //Compare all the base parmaeters
        }

        //Simple ToString() version for general logging
        public override string ToString()
        {
            return "ZOOM STOP JOG";
        }

        //ToStringDetail()
        public override string ToStringDetail()
        {
            return base.ToStringDetail();
        }
    }

    //VISCA Zoom Inquiry Command
    internal class ZoomInquiryCommand : Command
    {
        public override byte[] RawSerialData
        {
            get
            {
                byte[] rawData;
                // This is the zoom counterpart of the pan/tilt inquiry, with the same five-byte
                // shape.
                rawData = new byte[5]
                {
                    0x80,                //Packet Start
                    0x09,                //Command Inquiry Packet
                    0x04,                //Zoom Drive Command
                    0x47,                //Inquiry code
                    0xFF                //Packet End
                };
                rawData[0] |= (byte)CommandCameraNum; //Overwrite the 0 in the Packet Start
                return rawData;
            }
        }

        //Create a new Visca Command for sending out to a serial port
        public ZoomInquiryCommand(int cameraNumber, ViscaCamera limitCheckCamera) : base(cameraNumber, limitCheckCamera)
        {

        }
        //Deep copy constructor
        public ZoomInquiryCommand(ZoomInquiryCommand rhs) : base(rhs) { }

        //Equals override allows parameter comparison
        public override bool Equals(Object obj)
        {
            //Object is nullable
            if (obj == null)
                return false;

            //Must be the correct child type
            if (typeof(ZoomInquiryCommand) != obj.GetType())
                return false;

            ZoomInquiryCommand tmpCommand = obj as ZoomInquiryCommand; //Safe Cast

            //Invalid cast
            if (tmpCommand == null)
                return false;

            return base.Equals(new Command(tmpCommand)); //Compare all the base parmaeters
        }

        //Simple ToString() version for general logging
        public override string ToString()
        {
            return "ZOOM INQUIRY";
        }

        //ToStringDetail()
        public override string ToStringDetail()
        {
            return base.ToStringDetail();
        }
    }
}
