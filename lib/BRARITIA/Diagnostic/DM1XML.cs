/*
 * Defines the value types for one DM1 report: a single fault (SPN, FMI, OC, CM) and a report from
 * one ECU with its address, time, position, GPS quality and fault list. Both types read and write
 * their own XML through IXmlSerializable: a report writes a dm1 element with attributes and one
 * DTC element per fault, and each fault writes four hex-valued child elements. The equality
 * operators compare contents, which lets a collection tell a repeated report from a new one.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;

namespace BRARITIA.Diagnostic
{
    /// <summary>
    /// Fields map to the XML elements written by WriteXml; DTC is written under the SPN element
    /// name.
    /// </summary>
    public struct DM1ECUFaultStruct : IXmlSerializable 
    {
        public uint DTC;
        public byte FMI;
        public byte OC;
        public byte CM;

        /// <summary>
        /// Two faults are equal only when all four fields match.
        /// </summary>
        public static bool operator ==(DM1ECUFaultStruct dm1ECUFaultLeft, DM1ECUFaultStruct dm1ECUFaultRight)
        {
            return (dm1ECUFaultLeft.DTC == dm1ECUFaultRight.DTC) &&
                    (dm1ECUFaultLeft.FMI == dm1ECUFaultRight.FMI) &&
                    (dm1ECUFaultLeft.OC == dm1ECUFaultRight.OC) &&
                    (dm1ECUFaultLeft.CM == dm1ECUFaultRight.CM);
        }

        public static bool operator !=(DM1ECUFaultStruct dm1ECUFaultLeft, DM1ECUFaultStruct dm1ECUFaultRight)
        {
            return !(dm1ECUFaultLeft == dm1ECUFaultRight);
        }

        public override bool Equals(Object obj)
        {
            DM1ECUFaultStruct dm1;

            if (obj == null)
                return false;
            // Only a boxed DM1ECUFaultStruct can be equal; null or any other type gives false.
            if (obj.GetType() != typeof(DM1ECUFaultStruct))
                return false;
            dm1 = (DM1ECUFaultStruct)obj;
            if (this == dm1)
                return true;

            return false;
        }

        // Overrides hash function.
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the four child elements of one fault in the fixed order SPN, FMI, OC, CM and
        /// returns at the CM end tag. The caller leaves the reader on the DTC element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            List<string> toFill = new List<string>();
            toFill.Add(@"SPN");
            toFill.Add(@"FMI");
            toFill.Add(@"OC");
            toFill.Add(@"CM");
            int fieldNumber = 0;
            // An element is used only if its name is the head of toFill, so elements out of order
            // or with other names are skipped, and their text is read past.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        string elname;
                        string value;
                        elname = reader.Name;
                        // Moves onto the text node so reader.Value below gives the element
                        // content.
                        reader.Read(); //TEXT
                        bool found = false;

                        if (elname == toFill[0])
                        {

                            // Values are stored as "0x" plus hex digits; the prefix is stripped
                            // because AllowHexSpecifier parses bare hex only. Example: "0x1F"
                            // becomes "1F", which parses to 31.
                            value = (reader.Value.Replace(@"0x", ""));
                            // fieldNumber rises only on a matching element, so it tracks toFill: 0
                            // fills DTC, 1 FMI, 2 OC, 3 CM.
                            switch (fieldNumber++)
                            {
                                case 0: DTC = System.UInt32.Parse(value, System.Globalization.NumberStyles.AllowHexSpecifier);
                                    found = true;
                                    break;
                                case 1: FMI = System.Byte.Parse(value, System.Globalization.NumberStyles.AllowHexSpecifier);
                                    found = true;
                                    break;
                                case 2: OC = System.Byte.Parse(value, System.Globalization.NumberStyles.AllowHexSpecifier);
                                    found = true;
                                    break;
                                case 3: CM = System.Byte.Parse(value, System.Globalization.NumberStyles.AllowHexSpecifier);
                                    found = true;
                                    break;
                                default: throw new XmlException();
                            }
                        }
                        // Drops the field just filled, so the next expected name comes to the head
                        // of the list.
                        if (found) toFill.RemoveAt(0);

                        break;

                    case XmlNodeType.EndElement:
                        // Returning at the CM end tag requires all four fields; a skipped or
                        // missing one leaves toFill non-empty and throws.
                        if (reader.Name == "CM")
                        {
                            if (toFill.Count != 0)
                                throw new XmlException("A DTC parameter is missing!");

                            return;
                        }
                        break;
                }
            }

            // Reached only if the input runs out before a CM end tag.
            throw new XmlException("Unexpected end of XML document!");
        }

        public void WriteXml(XmlWriter writer)
        {
            // Writes each value as "0x" plus uppercase hex, the form ReadXml strips and parses.
            // Example: DTC 520192 is written as "0x7F000".
            writer.WriteElementString("SPN", "0x" + DTC.ToString("X"));
            writer.WriteElementString("FMI", "0x" + FMI.ToString("X"));
            writer.WriteElementString("OC", "0x" + OC.ToString("X"));
            writer.WriteElementString("CM", "0x" + CM.ToString("X"));
        }

        #endregion IXmlSerializable Members
    }

    /// <summary>
    /// One DM1 report from a single ECU; errorList is null in a default-constructed value and is
    /// created by the constructor or on the first DTC read.
    /// </summary>
    public struct DM1DataStruct : IXmlSerializable
    {
        private byte ecu_id;
        private string gmt;
        private string x;
        private string y;
        private string gps;
        private List<DM1ECUFaultStruct> errorList;

        public byte ECU_ID
        {
            get
            {
                return ecu_id;
            }
        }
        public List<DM1ECUFaultStruct> ErrorList
        {
            get
            {
                return errorList;
            }
        }
        public string GMT
        {
            get
            {
                return gmt;
            }
            set
            {
                gmt = value;
            }
        }
        public string X
        {
            set
            {
                x = value;
            }
        }
        public string Y
        {
            set
            {
                y = value;
            }
        }
        public string GPS
        {
            set
            {
                gps = value;
            }
        }

        /// <summary>
        /// Sets every string to empty rather than null, so WriteXml always has attribute values to
        /// write.
        /// </summary>
        public DM1DataStruct(byte ID_ECU)
        {
            errorList = new List<DM1ECUFaultStruct>();
            errorList.Clear();
            ecu_id = ID_ECU;
            gmt = "";
            x = "";
            y = "";
            gps = "";
        }

        public void addECUFault(DM1ECUFaultStruct error)
        {
            errorList.Add(error);
        }


        public override bool Equals(Object obj)
        {
            DM1DataStruct dm1;

            if (obj == null)
                return false;
            if (obj.GetType() != typeof(DM1DataStruct))
                return false;
            dm1 = (DM1DataStruct)obj;
            if (this == dm1)
                return true;
            
            return false;
        }

        // Overrides hash function.
        public override int GetHashCode()
        {
            return base.GetHashCode(); 
        }

        /// <summary>
        /// Reports are equal when ECU address and fault count match and each left fault has an
        /// equal entry on the right; time, position and GPS are not compared. A null list counts as
        /// empty, so two reports with no faults and the same address are equal.
        /// </summary>
        public static bool operator ==(DM1DataStruct dm1Left, DM1DataStruct dm1Right)
        { 
            List<DM1ECUFaultStruct> leftErrors = dm1Left.errorList ?? new List<DM1ECUFaultStruct>();
            List<DM1ECUFaultStruct> rightErrors = dm1Right.errorList ?? new List<DM1ECUFaultStruct>();
            if (dm1Left.ecu_id != dm1Right.ecu_id ||
                leftErrors.Count != rightErrors.Count)
                return false;

            bool equalErrors = true;
            // For each left fault, scan the right list; if no match is found the result is false
            // at once.
            foreach (DM1ECUFaultStruct dm1ECUFault in leftErrors)
            {
                equalErrors = false;
                foreach (DM1ECUFaultStruct dm1ECUFaultTest in rightErrors)
                {
                    if (dm1ECUFault == dm1ECUFaultTest)
                    {
                        equalErrors = true;
                        break;
                    }
                }
                if (!equalErrors)
                    return false;
            }

            // Stays true when the left list is empty, since the loop never runs.
            return equalErrors;
        }

        public static bool operator !=(DM1DataStruct dm1Left, DM1DataStruct dm1Right)
        {
            return !(dm1Left == dm1Right);
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads one dm1 element: its attributes, then each DTC child through
        /// DM1ECUFaultStruct.ReadXml, returning at the dm1 end tag.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            int i_fill = 0;

            // Picks up the attributes when the caller already positioned the reader on the dm1
            // start element, which the loop below would otherwise read past.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "dm1")
                readDm1Attributes(reader);

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (reader.Name == "dm1")
                            readDm1Attributes(reader);
                        if (reader.Name == "DTC")
                        {
                            // Checks the count before incrementing, so entries 0 through 9 are
                            // accepted and an eleventh DTC throws.
                            if (i_fill++ >= 10)
                                throw new XmlException("Too many DTCs in DM1 section.");

                            DM1ECUFaultStruct temp = new DM1ECUFaultStruct();
                            temp.ReadXml(reader);
                            if (errorList == null)
                                errorList = new List<DM1ECUFaultStruct>();

                            errorList.Add(temp);
                        }
                        break;

                    case XmlNodeType.EndElement:
                        if (reader.Name == "dm1")
                            return;
                        break;
                }
            }

            throw new XmlException("Unexpected end of XML document!");
        }

        /// <summary>
        /// Address is parsed only when present, so a dm1 without it keeps the current ecu_id; the
        /// other attributes default to empty when absent.
        /// </summary>
        private void readDm1Attributes(XmlReader reader)
        {
            string address = reader.GetAttribute("address");
            if (address != null)
                ecu_id = XmlConvert.ToByte(address);
            gmt = reader.GetAttribute("gmt") ?? "";
            x = reader.GetAttribute("x") ?? "";
            y = reader.GetAttribute("y") ?? "";
            gps = reader.GetAttribute("gps") ?? "";
        }

        /// <summary>
        /// Writes the same element and attribute names ReadXml expects, with each fault wrapped in
        /// a DTC element around its four child elements.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dm1");
            writer.WriteAttributeString("address", XmlConvert.ToString(ecu_id));
            writer.WriteAttributeString("gmt", gmt);
            writer.WriteAttributeString("x", x);
            writer.WriteAttributeString("y", y);
            writer.WriteAttributeString("gps", gps);

            // A null fault list writes no DTC elements instead of failing.
            foreach (DM1ECUFaultStruct DTC in errorList ?? new List<DM1ECUFaultStruct>())
            {
                writer.WriteStartElement("DTC");
                DTC.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement(); //dm1
        }

        #endregion IXmlSerializable Members
    }
}
