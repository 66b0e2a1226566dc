#pragma warning disable 1591

namespace DeviceManagement.it.fenvilia.conv_rp1 {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://conv-rp.fenvilia.it/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Release {
        
        /// <summary>
        /// Every string field starts as null, and no setter checks, trims or rejects a value.
        /// </summary>
        private string versionField;
        
        private string applicationNameField;
        
        private string typeField;
        
        private string statusField;
        
        /// <summary>
        /// A DateTime is a value type, so EstimationRelease is never null: an instance that never
        /// had it set holds DateTime.MinValue, and XmlSerializer always writes a non-nullable
        /// DateTime element.
        /// </summary>
        private System.DateTime estimationReleaseField;
        
        private string urlCABField;
        
        /// <remarks/>
        public string Version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public string ApplicationName
        {
            get
            {
                return this.applicationNameField;
            }
            set
            {
                this.applicationNameField = value;
            }
        }
        
        /// <remarks/>
        public string Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }
        
        /// <remarks/>
        public string Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }
        
        /// <remarks/>
        public System.DateTime EstimationRelease
        {
            get
            {
                return this.estimationReleaseField;
            }
            set
            {
                this.estimationReleaseField = value;
            }
        }
        
        /// <remarks/>
        public string UrlCAB
        {
            get
            {
                return this.urlCABField;
            }
            set
            {
                this.urlCABField = value;
            }
        }
    }
}

#pragma warning restore 1591
