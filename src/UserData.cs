/*
 * Holds process-wide settings and state as static members, with no logic of its own. Every member
 * is static, so all code shares one copy, and nothing here synchronizes access between threads.
 * Until assigned, bools are false, numbers are 0 and strings are null.
 */
namespace VelreNor
{
    public class UserData
    {
        static public bool _connected { get; set; }
        static public bool _dataStream { get; set; }
		static public bool _fileStream { get; set; }
		static public bool _fileStreamReady { get; set; }

		static public bool runloop {get; set; }

        static public long _T1 { get; set; }
        static public byte _outmode { get; set; }
        static public string _fileName { get; set; }
        /// <summary>
        /// serialstring is a public static field, unlike every other member, which is an
        /// auto-property.
        /// </summary>
        static public string serialstring;
        static public bool _manualStatus { get; set; }
        static public bool _delimiter { get; set; }
        static public byte _delimieterType { get; set; }



        static public byte _inair { get; set; }
        static public byte _gain { get; set; }
        static public bool _issueSpace { get; set; }
		static public bool _issueSpaceManual { get; set; }
        
		static public bool _CALSTATUS { get; set; }
        /// <summary>
        /// The calibration date is kept as three separate integers with no validation here, and
        /// each starts at 0.
        /// </summary>
        static public int _CalDateDay { get; set; }
        static public int _CalDateMonth { get; set; }
        static public int _CalDateYear { get; set; }
        static public double _DarkOff1 { get; set; }
        static public double _DarkOff2 { get; set; }
        static public double _DarkOff3 { get; set; }
        static public double _DarkOff4 { get; set; }
        static public double _TempCoeff1 { get; set; }
        static public double _TempCoeff2 { get; set; }
        static public double _TempCoeff3 { get; set; }
        static public double _TempCoeff4 { get; set; }
        static public double _CalCoeff1 { get; set; }
        static public double _CalCoeff2 { get; set; }
        static public double _CalCoeff3 { get; set; }
        static public double _CalCoeff4 { get; set; }
        static public double _ImFact { get; set; }
        static public double _DAC0 { get; set; }
        static public double _DAC1 { get; set; }
        static public double _DAC2 { get; set; }
        static public double _DAC3 { get; set; }
        //status flag to signal calibration data has been issued this round
        static public bool _issueCalStatus { get; set; }
        

    }
}
