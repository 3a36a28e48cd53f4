/*
 * Builds the tooltip text and status colour for one conveyor module from its raw register
 * snapshots. Each Get…String method formats one group of readings and pushes a colour into
 * colorTemp, gated by a Form1.cmProperties flag. The colorTemp setter only lets colours get worse,
 * so the whole set of calls combines into a single worst-case colour. SetColorNoProblem must be
 * called before a refresh for warnings to show at all. GetRealTimeErrText likewise latches
 * bRealTimeError across calls.
 */
using System;
using System.Drawing;
using System.Linq;

namespace ConveyMaintenance
{
    public class ReadStruct
    {
        /// <summary>
        /// Register snapshots for one module; the L and R pairs hold the same data for the upstream
        /// and downstream side.
        /// </summary>
        public StateTopology stateToplogy;
        public ushort[] sensErr;
        public ushort moduleType;
        public ushort mtrErrL;
        public ushort mtrErrR;
        public ushort modulePosition;
        public ushort moduleCFGL;
        public ushort moduleCFGR;
        public ushort sensorJamL;
        public ushort sensorJamR;
        public ushort[] mtrInfoL;
        public ushort[] mtrInfoR;
        public ushort sensorArrivedL;
        public ushort sensorArrivedR;
        public ushort[] debounceCount;
        public ushort Pin2;
        public ushort[] pVAL = new ushort[0x201];

        public ParceTelnet pt1;
        public ParceTelnet pt2;

        /// <summary>
        /// Yellow and red limits: counters are compared against a base count times these factors in
        /// getColor; ON_OFF_CYCLES limits are absolute counts because their base is 1.
        /// </summary>
        double iYellow_TIME_CURR_LIMIT = 0.1;
        double iRed_TIME_CURR_LIMIT = 0.2;
        double iYellow_TIME_OVER_90 = 0.02;
        double iRed_TIME_OVER_90 = 0.05;
        long iYellow_ON_OFF_CYCLES = 20000000;
        long iRed_ON_OFF_CYCLES = 25000000;
        double iYellow_OVERVOLTAGE_COUNT = 0.05;
        double iRed_OVERVOLTAGE_COUNT = 0.1;
        double iYellow_UNDERVOLTAGE_COUNT = 0.0005;
        double iRed_UNDERVOLTAGE_COUNT = 0.001;
        double iYellow_SENSOR_DEBOUNCE = 0.05;
        double iRed_SENSOR_DEBOUNCE = 0.1;
        public string tooltipText = "";
        Color _color = DrawTopology.colorText;

        /// <summary>
        /// The setter only takes a new colour when the current one is colorNoProblem or the new one
        /// is colorProblem. Once a warning is set, only a problem can replace it, and a problem
        /// stays until SetColorNoProblem. From the initial colorText, only colorProblem gets
        /// through.
        /// </summary>
        public Color colorTemp
        {
            set
            {
                if (_color == DrawTopology.colorNoProblem || value == DrawTopology.colorProblem)
                    _color = value;
            }
            get { return _color; }
        }

        public Color colorToUpdate = DrawTopology.colorText;
        public void SetColorNoProblem()
        {
            _color = DrawTopology.colorNoProblem;
        }
        public bool UpdateScreen;
        public bool bRealTimeErrorToUpdate;
        public bool bRealTimeError { get; set; }

        /// <summary>
        /// With debounceCount missing or too short for reg, this returns "-" and leaves the colour
        /// untouched.
        /// </summary>
        public string GetSensorDebaunceString(ushort sensorArrived, int reg)
        {
            if (debounceCount == null || debounceCount.Length <= reg)
                return "-\n";

            string s = "";


            // Below 10 arrivals the debounce count is forced to 0, so it never flags. Example: 100
            // arrivals and a count of 6 gives a red limit of 10 and a yellow limit of 5, so the
            // result is a warning.
            Color c = getColor(sensorArrived, iYellow_SENSOR_DEBOUNCE, iRed_SENSOR_DEBOUNCE, sensorArrived < 10 ? 0 : debounceCount[reg],
                                                         ref s, "Sensor Debounce: ", "\n ");
            colorTemp = Form1.cmProperties[2] ? c : colorTemp;

            return s;
        }

        public string GetTelnetString(string port, ParceTelnet pt)
        {
            // A reply without all six counters ("Err:", or none before the module fell silent)
            // reads like no reply.
            if (pt == null || !new byte[] { 0x02, 0x04, 0x05, 0x06, 0x07, 0x08 }.All(pt.parceDict.ContainsKey))
                return port + "-";

            // Counters 0x02, 0x04, 0x05 and 0x08 add into the first total, and 0x06 and 0x07 into
            // the second; both appear as "Lost packets(a/b)".
            long lRES = pt.parceDict[0x02].iValue + pt.parceDict[0x4].iValue + pt.parceDict[0x05].iValue + pt.parceDict[0x08].iValue;
            long lPSU = pt.parceDict[0x06].iValue + pt.parceDict[0x07].iValue;

            string s=(lRES > 0 || lPSU > 0 ? "Lost packets(" + lRES + "/" + lPSU + ")"  : "No error");

            // Either total above 2 is a problem, and above 0 a warning. Example: totals 1 and 3
            // give colorProblem and a "✓ " prefix.
            colorTemp = Form1.cmProperties[8] ? lRES > 2 || lPSU > 2 ? DrawTopology.colorProblem : lRES > 0 || lPSU > 0 ? DrawTopology.colorWarning : DrawTopology.colorNoProblem : colorTemp;

            s = (lRES > 2 || lPSU > 2 ? "✓ " : (lRES > 0 || lPSU > 0 ? "* " : "")) + port + s + "\n";

            return s;
        }

        public string GetModbusString(ushort[] mtrInfo)
        {
            // At least 20 registers are required before any register-map index is read.
            if (mtrInfo == null || mtrInfo.Length < 20)
                return "-\n";

            string s = GetAiSerial(mtrInfo);
            long lOper = dwGet2Regs(mtrInfo, (int)Register10000.OPERATING_TIME);
            long lCurrLim = dwGet2Regs(mtrInfo, (int)Register10000.TIME_CURR_LIMIT);
            long lOver90 = dwGet2Regs(mtrInfo, (int)Register10000.TIME_OVER_90);
            long lOnOffCycles = dwGet2Regs(mtrInfo, (int)Register10000.ON_OFF_CYCLES);
            long lOverVolt = dwGet2Regs(mtrInfo, (int)Register10000.OVERVOLTAGE_COUNT);
            long lUnderVolt = dwGet2Regs(mtrInfo, (int)Register10000.UNDERVOLTAGE_COUNT);

            s += string.Format("Operating Time: {0} min\n", lOper);
            
            // Time-based counters scale with operating minutes. Example: 1000 min with 150 min in
            // current limit is over the yellow limit of 100 but not the red limit of 200, so it
            // gets "* " and colorWarning.
            Color c = getColor(lOper, iYellow_TIME_CURR_LIMIT, iRed_TIME_CURR_LIMIT, lCurrLim,
                                                         ref s, "Time in current limit: ", " min\n");
            colorTemp = Form1.cmProperties[3] ? c : colorTemp;
            
            c = getColor(lOper, iYellow_TIME_OVER_90, iRed_TIME_OVER_90, lOver90,
                                                         ref s, "Time over 90C: ", " min\n");
            colorTemp = Form1.cmProperties[4] ? c : colorTemp;
            
            c = getColor(1, iYellow_ON_OFF_CYCLES, iRed_ON_OFF_CYCLES, lOnOffCycles,
                                                         ref s, "ON-OFF Cycles: ", "\n");
            colorTemp = Form1.cmProperties[5] ? c : colorTemp;
            
            // Voltage event counts scale with the number of on-off cycles rather than operating
            // time.
            c = getColor(lOnOffCycles, iYellow_OVERVOLTAGE_COUNT, iRed_OVERVOLTAGE_COUNT, lOverVolt,
                                                         ref s, "OverVoltage count: ", "\n");
            colorTemp = Form1.cmProperties[6] ? c : colorTemp;
            
            c = getColor(lOnOffCycles, iYellow_UNDERVOLTAGE_COUNT, iRed_UNDERVOLTAGE_COUNT, lUnderVolt,
                                                         ref s, "UnderVoltage count: ", "\n");
            colorTemp = Form1.cmProperties[7] ? c : colorTemp;

            return s;
        }

        /// <summary>
        /// Appends label and value to text, with "✓ " when current exceeds value*problem and "* "
        /// when it exceeds value*warning. It returns the matching colour. Comparisons are strict,
        /// so a count exactly on a limit stays at the lower level.
        /// </summary>
        private Color getColor(long value, double warning, double problem, long current, ref string text, string label, string ending)
        {
            text += (value * problem < current ? "✓ " : (value * warning < current ? "* " : "")) +
                    label + current + ending;

            return value * problem < current ? DrawTopology.colorProblem : value*warning < current ? DrawTopology.colorWarning : DrawTopology.colorNoProblem;
        }

        /// <summary>
        /// Joins two 16-bit registers with the higher index as the high word. Example: iReg holding
        /// 0x0001 and iReg+1 holding 0x0002 gives 0x00020001 = 131073.
        /// </summary>
        private int dwGet2Regs(ushort[] regsMap10000, int iReg)
        {
            return (regsMap10000[iReg + 1] << 16) | regsMap10000[iReg];
        }

        /// <summary>
        /// Unpacks bytes from the first eight registers into a serial string. When the model number
        /// is 0, it returns an empty string.
        /// </summary>
        private string GetAiSerial(ushort[] regsMap10000)
        {
            byte Month_MM = (byte)(regsMap10000[0] & 0xFF);
            byte FNC1 = (byte)((regsMap10000[1] >> 8) & 0xFF);
            byte UC1 = (byte)((regsMap10000[2] >> 8) & 0xFF);
            byte SNType = (byte)(regsMap10000[2] & 0xFF);
            byte UC2 = (byte)((regsMap10000[3] >> 8) & 0xFF);
            byte FNC2 = (byte)(regsMap10000[3] & 0xFF);
            byte UC3 = (byte)((regsMap10000[4] >> 8) & 0xFF);
            byte UC4 = (byte)(regsMap10000[4] & 0xFF);
            byte SC = (byte)((regsMap10000[5] >> 8) & 0xFF);
            byte YY = (byte)(regsMap10000[5] & 0xFF);
            ushort ModelNum = regsMap10000[6];
            byte PSUType = (byte)((regsMap10000[7] >> 8) & 0xFF);
            byte PSURevision = (byte)(regsMap10000[7] & 0xFF);

            string ManSN = "";
            if (ModelNum != 0)
            {
                // SNType 0 and SNType 1 or 2 have their own layouts; any other value writes only
                // the SN line below.
                if (SNType == 0)
                    ManSN += String.Format("PR-{0}D-{1}-{2}-{3}{4}M{5}{6}", (char)FNC1, UC1, ModelNum, FNC2, (char)SC, (char)UC2, (char)YY);
                else if (SNType == 1 || SNType == 2)
                    ManSN += String.Format("P{4}D024-SE2-{0}{1}{2}{3}", FNC2, FNC1, UC2, UC1, SNType == 1 ? "G" : "M");
                
                string ManAt = "\nAssembled somewhere";
                // PSUType values outside 0–2 leave the region prefix empty.
                ManAt = PSUType == 2 ? "USA" : PSUType == 1 ? "Japan" : PSUType == 0 ? "EU" : "";

                ManSN += String.Format("\nSN: {0}-{1}.{2}.{3}-{4}\n", ManAt, PSURevision, UC4, UC3, Month_MM);
            }// end if

            return ManSN;
        }

        /// <summary>
        /// Jam flags from both sides are gated by the same property, cmProperties[9].
        /// </summary>
        public string GetJamErr()
        {
            string s = GetRealTimeErrText(sensorJamL > 0, "\n✓ Upstream Sensor Jam", Form1.cmProperties[9]);
            s += GetRealTimeErrText(sensorJamR > 0, "\n✓ DownstreamSensor Jam", Form1.cmProperties[9])+"\n";
            return s;
        }
        public string GetModuleErrs(byte bHW_SubType, bool bLeft)
        {
            // Hardware subtype 4 swaps which side is treated as left.
            if ((bHW_SubType & 0xff) == 4)
                bLeft = !bLeft;

            string s = "";
            ushort mtrErr = bLeft ? mtrErrL : mtrErrR;
            ushort moduleCfg = bLeft ? moduleCFGL : moduleCFGR;
            // For module type 0x002 the configuration is forced to 0, which suppresses the "not
            // connected" check.
            moduleCfg = (ushort)(moduleType == 0x002 ? 0 : moduleCfg);
            byte[] arrErrType = new byte[] { 0, 2, 2, 1 }; //for left side
            // i selects the pair in arrErrType for this side. Left uses shift 0 for gain and mask
            // 2 for connected; right uses shift 2 and mask 1. sensErr must hold at least two
            // entries.
            int i = bLeft ? 0 : 2; //S6 first and second char: 0 bit -  exists, 1 bit - connected
           
            if (bLeft && (Pin2 & 0x108) > 0 || !bLeft && (Pin2 & 0x801) > 0)//IF S6
                s = GetRealTimeErrText((sensErr[0] >> arrErrType[i] & 1) == 1, "\n✓ Sensor Gain Error", Form1.cmProperties[0]);

            s += GetRealTimeErrText(((moduleCfg > 0) && ((sensErr[1] & arrErrType[1 + i]) == 0)), "\n✓ Sensor is not Connected", Form1.cmProperties[0]);
            // Only bits inside 0x7fc0 count as a motor error.
            s += GetRealTimeErrText(!((mtrErr & 0x7fc0) == 0), "\nMotor Error:\n" + GetMTRErrString(mtrErr), Form1.cmProperties[1]);
            
            return s;
        }

        /// <summary>
        /// Returns Err whenever condition holds, even if showErr is false. showErr only controls
        /// whether the condition is ORed into the sticky bRealTimeError flag.
        /// </summary>
        string GetRealTimeErrText(bool condition, string Err, bool showErr)
        {
            if (showErr)
                bRealTimeError = condition || bRealTimeError;
            if (!condition)
                return "";
            
            return Err;
        }

        /// <summary>
        /// Each set bit adds one line, in a fixed order that is not the bit order. Example: 0x0A00
        /// (2048+512) gives "Motor Connection Error" and then "Over current".
        /// </summary>
        private string GetMTRErrString(ushort wMTRErr)
        {
            string errors = "";
            if (wMTRErr > 0)
            {
                if ((wMTRErr & 2048) != 0)
                    errors = errors + "✓ Motor Connection Error\n";
                if ((wMTRErr & 128) != 0)
                    errors = errors + "✓ Voltage drop (<18V)\n";
                if ((wMTRErr & 1024) != 0)
                    errors = errors + "✓ Motor short-circuit\n";
                if ((wMTRErr & 512) != 0)
                    errors = errors + "✓ Over current\n";
                if ((wMTRErr & 4096) != 0)
                    errors = errors + "✓ Overload\n";
                if ((wMTRErr & 8192) != 0)
                    errors = errors + "✓ Motor stalled\n";
                if ((wMTRErr & 16384) != 0)
                    errors = errors + "✓ Motor Sensor Error\n";
                if ((wMTRErr & 256) != 0)
                    errors = errors + "✓ Overheat\n";
                if ((wMTRErr & 64) != 0)
                    errors = errors + "✓ Overvoltage(>30V)\n";
            }
            return errors;
        }

    }
}
