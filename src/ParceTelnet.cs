/*
 * Turns an ASCII telnet reply into address, name and value records, stored both in a list and in a
 * dictionary keyed by byte address. The constructor skips two leading lines, then parses and drops
 * one line at a time. It stops quietly at the first malformed line or exception and keeps the
 * records already read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections.Concurrent;

namespace ConveyMaintenance
{
    public class ParceTelnet
    {
        /// <summary>
        /// Keeps every parsed record in order, including repeated addresses.
        /// </summary>
        public List<TelnetConteiner> parceList = new List<TelnetConteiner>();
        /// <summary>
        /// TryAdd keeps only the first record for a repeated address.
        /// </summary>
        public ConcurrentDictionary<byte, TelnetConteiner> parceDict = new ConcurrentDictionary<byte, TelnetConteiner>();
        public ParceTelnet(byte[] Response)
        {
            try
            {
                string response = System.Text.Encoding.ASCII.GetString(Response);
                // A reply shorter than four characters throws here, and the catch leaves both
                // collections empty.
                if (response.Substring(0, 4) == "Err:")
                {
                    return;
                }
                response = Substring(response, response.IndexOf("\r\n") + 2);
                while (response.Length > 0)
                {
                    // Together with the drop before the loop, this skips two lines before the
                    // first record is parsed.
                    response = Substring(response, response.IndexOf("\r\n") + 2);
                    if (response.Length > 0)
                    {
                        string str = Substring(response, ":0x", "]");
                        if (str == "")
                        {
                            return;
                        }
                        // For a line holding ":0x1A] Speed\t42\r\n", this gives address 26, name
                        // "Speed" and value 42.
                        Byte adr = Convert.ToByte(str, 16);
                        string name;
                        str = Substring(response, "] ", "\t");
                        if (str == "")
                        {
                            return;
                        }
                        else
                        {
                            name = str;
                        }
                        str = Substring(response, "\t", "\r\n");
                        if (str == "")
                        {
                            return;
                        }
                        long value = Convert.ToInt64(str);
                        this.parceList.Add(new TelnetConteiner(adr, name, value));
                        this.parceDict.TryAdd(adr, new TelnetConteiner(adr, name, value));
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Both markers are searched from the start of the whole string. The result is empty when
        /// either marker is missing or sTo does not come after sFrom.
        /// </summary>
        string Substring(string Data, string sFrom, string sTo)
        {
            int startIndex = Data.IndexOf(sFrom);
            int endIndex = Data.IndexOf(sTo);

            if (startIndex == -1 || endIndex == -1)
            {
                return "";
            }
            startIndex += sFrom.Length;
            if (startIndex >= endIndex)
            {
                return "";
            }
            if (startIndex - endIndex > Data.Length)
            {
                return "";
            }
            return Data.Substring(startIndex, endIndex - startIndex);
        }
        string Substring(string Data, int from)
        {
            return Data.Substring(from);
        }
    }
}
