/*
 * Holds one parsed telnet record: a one-byte address, its name and its numeric value, all set by
 * the constructor.
 */
using System;
using System.Windows.Forms;
using System.Collections.Concurrent;

namespace ConveyMaintenance
{
    public class TelnetConteiner
    {

        public Byte bAddres;
        public string sName;
        public long iValue;

        public TelnetConteiner(byte byteAddres, string stringName, long intValue)
        {
            this.bAddres = byteAddres;
            this.sName = stringName;
            this.iValue = intValue;
        }
    }
}
