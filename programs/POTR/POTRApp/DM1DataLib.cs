using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace POTRApp
{
    /// <summary>
    /// The data structure of a DM1 over-the-air (OTA) message fault.
    /// </summary>
    public struct DM1ECUFaultStruct : IXmlSerializable
    {
        public uint DTC;
        public byte FMI;
        public byte OC;
        public byte CM;

        public static bool operator ==(DM1ECUFaultStruct dm1ECUFaultLeft, DM1ECUFaultStruct dm1ECUFaultRight)
        {
            return ((dm1ECUFaultLeft.DTC == dm1ECUFaultRight.DTC)
                && (dm1ECUFaultLeft.FMI == dm1ECUFaultRight.FMI)
                && (dm1ECUFaultLeft.OC == dm1ECUFaultRight.OC)
                && (dm1ECUFaultLeft.CM == dm1ECUFaultRight.CM));
        }

        public static bool operator !=(DM1ECUFaultStruct dm1ECUFaultLeft, DM1ECUFaultStruct dm1ECUFaultRight)
        {
            return !(dm1ECUFaultLeft == dm1ECUFaultRight);
        }

        public override bool Equals(Object obj)
        {
            // See if the object has a value or if it's the right type
            if (obj == null)
            {
                return false;
            }
            else if (obj.GetType() != typeof(DM1ECUFaultStruct))
            {
                return false;
            }

            // Call the equality operation and return the result
            DM1ECUFaultStruct other = (DM1ECUFaultStruct)obj;
            if (this == other)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// It's necessary to override this method in the super class, because 
        /// otherwise you receive a warning.
        /// </summary>
        /// <returns>Nothing new...</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #region IXmlSerializable Implementation

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Parses the XML received in a DM1 message.  Requires parameter ordering from XML.  Fails if 
        /// one is missing.
        /// </summary>
        /// <param name="reader">The XML read in from the DM1 message.</param>
        public void ReadXml(XmlReader reader)
        {
            List<string> parameters = new List<string>();
            parameters.Add("SPN");
            parameters.Add("FMI");
            parameters.Add("OC");
            parameters.Add("CM");

            int position = 0;
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Retrieve the element name before moving to contents of the node
                        string elementName = reader.Name;
                        reader.Read();

                        // Keep track of whether this is found or not
                        bool foundElement = false;

                        if (elementName == parameters[0])
                        {
                            switch (position++)
                            {
                                // SPN
                                case 0:
                                    this.DTC = UInt32.Parse(reader.Value.Replace("0x", ""), NumberStyles.AllowHexSpecifier);
                                    foundElement = true;
                                    break;

                                // FMI
                                case 1:
                                    this.FMI = Byte.Parse(reader.Value.Replace("0x", ""), NumberStyles.AllowHexSpecifier);
                                    foundElement = true;
                                    break;

                                // OC
                                case 2:
                                    this.OC = Byte.Parse(reader.Value.Replace("0x", ""), NumberStyles.AllowHexSpecifier);
                                    foundElement = true;
                                    break;

                                // CM  
                                case 3:
                                    this.CM = Byte.Parse(reader.Value.Replace("0x", ""), NumberStyles.AllowHexSpecifier);
                                    foundElement = true;
                                    break;

                                default:
                                    throw new XmlException();
                            }
                        }

                        // Did we find and handle an element?
                        if (foundElement)
                        {
                            parameters.RemoveAt(0);
                        }
                        break;

                    case XmlNodeType.EndElement:
                        if (reader.Name == "CM")
                        {
                            // Check to see if we've been through everything correctly
                            if (parameters.Count != 0)
                            {
                                throw new XmlException("A DTC parameter is missing!");
                            }

                            // Finished with DM1 fault XML
                            return;
                        }

                        break;
                }
            }

            throw new XmlException("Unexpected end of XML document!");
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("SPN", "0x" + this.DTC.ToString("X"));
            writer.WriteElementString("FMI", "0x" + this.FMI.ToString("X"));
            writer.WriteElementString("OC", "0x" + this.OC.ToString("X"));
            writer.WriteElementString("CM", "0x" + this.CM.ToString("X"));
        }
        #endregion
    }

    /// <summary>
    /// The data structure of a DM1 over-the-air (OTA) message from a module
    /// in the BRARITIA BX100 bus.
    /// </summary>
    public struct DM1DataStruct : IXmlSerializable
    {
        #region Class members

        private byte ecu_id;
        private string   gmt;
        private string   x;
        private string   y;
        private string   gps;

        // The fault codes the ECU has reported
        private List<DM1ECUFaultStruct> errorList;

        #endregion

        #region Constructors

        public DM1DataStruct(byte ID_ECU)
        {
            this.errorList = new List<DM1ECUFaultStruct>();
            this.errorList.Clear();

            this.ecu_id = ID_ECU;
            this.gmt    = "";
            this.x      = "";
            this.y      = "";
            this.gps    = "";
        }

        #endregion

        #region Manipulation functions

        public void addECUFault(DM1ECUFaultStruct error)
        {
            if (null == errorList)
            {
                errorList = new List<DM1ECUFaultStruct>();
            }
            errorList.Add(error);
        }

        #endregion

        #region Properties

        public byte ECU_ID
        {
            get { return ecu_id; }
        }

        public List<DM1ECUFaultStruct> ErrorList
        {
            get { return errorList; }
        }

        public string GMT
        {
            set { gmt = value; }
        }

        public string X
        {
            set { x = value; }
        }

        public string Y
        {
            set { y = value; }
        }

        public string GPS
        {
            set { gps = value; }
        }

        #endregion

        #region Operators

        public override bool Equals(Object obj)
        {
            // See if the object has a value or if it's the right type
            if (obj == null)
            {
                return false;
            }
            else if (obj.GetType() != typeof(DM1DataStruct))
            {
                return false;
            }

            // Call the equality operation and return the result
            DM1DataStruct other = (DM1DataStruct)obj;
            if (this == other)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// It's necessary to override this method in the super class, because 
        /// otherwise you receive a warning.
        /// </summary>
        /// <returns>Nothing new...</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static bool operator ==(DM1DataStruct dm1Left, DM1DataStruct dm1Right)
        {
            List<DM1ECUFaultStruct> leftErrors = dm1Left.errorList ?? new List<DM1ECUFaultStruct>();
            List<DM1ECUFaultStruct> rightErrors = dm1Right.errorList ?? new List<DM1ECUFaultStruct>();
            if ((dm1Left.ecu_id == dm1Right.ecu_id)
                && (leftErrors.Count == rightErrors.Count))
            {
                bool faultExists;
                foreach (DM1ECUFaultStruct dm1LeftRight in leftErrors)
                {
                    faultExists = false;
                    foreach (DM1ECUFaultStruct dm1RightLeft in rightErrors)
                    {
                        if (dm1LeftRight == dm1RightLeft)
                        {
                            faultExists = true;
                            break;
                        }
                    }
                    if (!faultExists)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        public static bool operator !=(DM1DataStruct dm1Left, DM1DataStruct dm1Right)
        {
            return !(dm1Left == dm1Right);
        }

        #endregion

        #region IXmlSerializable Implementation

        
        public XmlSchema GetSchema()
        {
            return null;
        }


        /// <summary>
        /// Parses the XML received in a DM1 message.
        /// </summary>
        /// <param name="reader">The XML read in from the DM1 message.</param>
        public void ReadXml(XmlReader reader)
        {
            int numFaults = 0;  // Can't have more than ten fault codes

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (reader.Name == "DTC")
                        {
                            if (numFaults++ >= 10)
                            {
                                throw new XmlException("Too many DTCs in DM1 section.");
                            }

                            DM1ECUFaultStruct fault = new DM1ECUFaultStruct();
                            fault.ReadXml(reader);
                            if (errorList == null)
                            {
                                errorList = new List<DM1ECUFaultStruct>();
                            }
                            errorList.Add(fault);
                        }
                        break;

                    case XmlNodeType.EndElement:
                        if (reader.Name == "dm1")
                        {
                            // We're done!
                            return;
                        }
                        break;
                }
            }

            throw new XmlException("Unexpected end of XML document!");
        }


        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dm1");

            // Set the ECU ID attribute
            writer.WriteAttributeString("address", XmlConvert.ToString(ecu_id));

            // Set the strings for other attributes
            writer.WriteAttributeString("gmt", gmt);
            writer.WriteAttributeString("x", x);
            writer.WriteAttributeString("y", y);
            writer.WriteAttributeString("gps", gps);

            // Write the errors seen by this ECU
            foreach (DM1ECUFaultStruct fault in errorList ?? new List<DM1ECUFaultStruct>())
            {
                writer.WriteStartElement("DTC");
                fault.WriteXml(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        #endregion
    }
}
