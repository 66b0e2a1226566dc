#pragma warning disable 1591

namespace DeviceManagement.it.fenvilia.conv_rp1 {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="OTAServiceSoap", Namespace="https://conv-rp.fenvilia.it/")]
    public class OTAService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public OTAService() {
            // This is the default endpoint for every call on this instance. The base class reads
            // Url when each request is built, so assigning another Url after construction
            // redirects later calls. The https strings in the attributes are only namespace and
            // SOAPAction identifiers inside the message; they are not the address contacted.
            this.Url = "http://conv-rp.fenvilia.it/OTA_Services/OTAService.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetApplicationList", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetApplicationList(string privateEncryptedCredential, string pServiceProviderID) {
            // The name string must match a method on this class that carries
            // SoapDocumentMethodAttribute, because the base class takes the SOAPAction header and
            // the wrapper element from that method's metadata. Array order must match the
            // parameter list. A SoapException or WebException from the service or network
            // propagates out of Invoke.
            object[] results = this.Invoke("GetApplicationList", new object[] {
                        privateEncryptedCredential,
                        pServiceProviderID});
            // Invoke returns the return value at index 0, followed by any ref or out values. There
            // are none here, so the array has one element. A string[] may come back null if the
            // reply holds no array element.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetApplicationList(string privateEncryptedCredential, string pServiceProviderID, System.AsyncCallback callback, object asyncState) {
            // BeginInvoke finds its metadata through the synchronous GetApplicationList named by
            // the string, so renaming that method breaks this pair as well. It returns at once;
            // callback runs when the reply arrives, and asyncState is exposed as AsyncState on the
            // IAsyncResult. Neither of them is sent to the service.
            return this.BeginInvoke("GetApplicationList", new object[] {
                        privateEncryptedCredential,
                        pServiceProviderID}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndGetApplicationList(System.IAsyncResult asyncResult) {
            // EndInvoke blocks until the request started by BeginGetApplicationList has finished.
            // Any SoapException or WebException raised during that request is thrown here, not
            // from the Begin method.
            object[] results = this.EndInvoke(asyncResult);
            // The unpacking is the same as in the blocking form: element 0 is the string array.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetLatestVersion", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Release GetLatestVersion(string privateEncryptedCredential, string pApplicationName, string pServiceProvider) {
            // The three values go in the order credential, application name, provider. With
            // wrapped literal style each parameter name becomes the XML element name the service
            // reads. So pServiceProvider here and pServiceProviderID in GetApplicationList are
            // different elements on the wire, and renaming either changes the request.
            object[] results = this.Invoke("GetLatestVersion", new object[] {
                        privateEncryptedCredential,
                        pApplicationName,
                        pServiceProvider});
            // XmlSerializer builds the Release from the reply before this cast. It matches
            // elements to Release members by name and ignores reply elements that Release does not
            // declare.
            return ((Release)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetLatestVersion(string privateEncryptedCredential, string pApplicationName, string pServiceProvider, System.AsyncCallback callback, object asyncState) {
            // This is the asynchronous form of GetLatestVersion, sending the same three values in
            // the same order as the blocking call.
            return this.BeginInvoke("GetLatestVersion", new object[] {
                        privateEncryptedCredential,
                        pApplicationName,
                        pServiceProvider}, callback, asyncState);
        }
        
        /// <remarks/>
        public Release EndGetLatestVersion(System.IAsyncResult asyncResult) {
            // This blocks until GetLatestVersion completes and throws any error from the request.
            // The Release is at index 0, as in the blocking form.
            object[] results = this.EndInvoke(asyncResult);
            return ((Release)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/RegisterMe", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string RegisterMe(string genericEncryptedCredential, string Num_SIM) {
            // RegisterMe takes a genericEncryptedCredential instead of the private or user
            // credential used by the other operations, plus a SIM number. Num_SIM is sent under
            // exactly that element name.
            object[] results = this.Invoke("RegisterMe", new object[] {
                        genericEncryptedCredential,
                        Num_SIM});
            // The single string reply is returned as received. The proxy does not parse or check
            // its content.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginRegisterMe(string genericEncryptedCredential, string Num_SIM, System.AsyncCallback callback, object asyncState) {
            // The Begin form of RegisterMe sends the same two values in the same order.
            return this.BeginInvoke("RegisterMe", new object[] {
                        genericEncryptedCredential,
                        Num_SIM}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndRegisterMe(System.IAsyncResult asyncResult) {
            // This completes RegisterMe; errors from the request surface here, and element 0 holds
            // the reply string.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/ValidateApplication", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ValidateApplication(string privateEncryptedCredential, string ApplicationName, string Version, bool IsActive, bool IsNewApp) {
            // Five values are sent, and the two bools serialize as xsd:boolean text. Because
            // values are mapped to parameters by position, swapping IsActive and IsNewApp in this
            // array would swap their meaning on the server without any compile error.
            object[] results = this.Invoke("ValidateApplication", new object[] {
                        privateEncryptedCredential,
                        ApplicationName,
                        Version,
                        IsActive,
                        IsNewApp});
            // This unboxes the reply to bool. A false result is an ordinary return value; only a
            // SoapException or a transport error throws.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginValidateApplication(string privateEncryptedCredential, string ApplicationName, string Version, bool IsActive, bool IsNewApp, System.AsyncCallback callback, object asyncState) {
            // The asynchronous form keeps the same five-value order. The flags are boxed into the
            // object array exactly as in the blocking call.
            return this.BeginInvoke("ValidateApplication", new object[] {
                        privateEncryptedCredential,
                        ApplicationName,
                        Version,
                        IsActive,
                        IsNewApp}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndValidateApplication(System.IAsyncResult asyncResult) {
            // This completes ValidateApplication and throws any error from the request; index 0
            // holds the boxed bool.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/DeleteApplication", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool DeleteApplication(string privateEncryptedCredential, string ApplicationName) {
            // Only the credential and the application name are sent. The bool reply reports the
            // service's outcome, and a false result does not throw.
            object[] results = this.Invoke("DeleteApplication", new object[] {
                        privateEncryptedCredential,
                        ApplicationName});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginDeleteApplication(string privateEncryptedCredential, string ApplicationName, System.AsyncCallback callback, object asyncState) {
            // The Begin form of DeleteApplication sends the same two values.
            return this.BeginInvoke("DeleteApplication", new object[] {
                        privateEncryptedCredential,
                        ApplicationName}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndDeleteApplication(System.IAsyncResult asyncResult) {
            // This blocks until DeleteApplication finishes and unboxes its bool result from
            // element 0.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/DeleteAllApplication", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool DeleteAllApplication(string privateEncryptedCredential) {
            // The request wrapper holds a single child, the credential. No application name
            // narrows the call, so what gets removed is decided entirely by the service.
            object[] results = this.Invoke("DeleteAllApplication", new object[] {
                        privateEncryptedCredential});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginDeleteAllApplication(string privateEncryptedCredential, System.AsyncCallback callback, object asyncState) {
            // The Begin form of DeleteAllApplication sends the one credential value.
            return this.BeginInvoke("DeleteAllApplication", new object[] {
                        privateEncryptedCredential}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndDeleteAllApplication(System.IAsyncResult asyncResult) {
            // This completes DeleteAllApplication; a false result is returned, not thrown.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/SetStatusNocredential", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SetStatusNocredential(string MacAddress, string Msg) {
            // This operation sends no credential, only the MAC address and the message. As a void
            // method it has nothing to return, so the array from Invoke is not read. Errors still
            // throw from Invoke.
            this.Invoke("SetStatusNocredential", new object[] {
                        MacAddress,
                        Msg});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSetStatusNocredential(string MacAddress, string Msg, System.AsyncCallback callback, object asyncState) {
            // The Begin form of SetStatusNocredential sends the same two values.
            return this.BeginInvoke("SetStatusNocredential", new object[] {
                        MacAddress,
                        Msg}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndSetStatusNocredential(System.IAsyncResult asyncResult) {
            // EndInvoke is still required even though nothing is returned. It completes the
            // request, releases its resources, and is where any error from the send is thrown.
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/SetStatus", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SetStatus(string privateEncryptedCredential, string Msg) {
            // SetStatus has the same shape as SetStatusNocredential, but the private credential
            // takes the first position instead of a MAC address.
            this.Invoke("SetStatus", new object[] {
                        privateEncryptedCredential,
                        Msg});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSetStatus(string privateEncryptedCredential, string Msg, System.AsyncCallback callback, object asyncState) {
            // The Begin form of SetStatus passes the credential and the message in the blocking
            // order.
            return this.BeginInvoke("SetStatus", new object[] {
                        privateEncryptedCredential,
                        Msg}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndSetStatus(System.IAsyncResult asyncResult) {
            // This completes SetStatus. Calling it is the only way to learn whether the request
            // failed.
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/UploadTemporaryFile", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void UploadTemporaryFile(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string nameFileToUpload, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] ref byte[] BufferFileToUpload) {
            // The buffer travels as a base64Binary element, as set by the XmlElement attribute on
            // the parameter. Because the parameter is ref, the base class also expects a value for
            // it back in the reply.
            object[] results = this.Invoke("UploadTemporaryFile", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        nameFileToUpload,
                        BufferFileToUpload});
            // For a void method with one ref parameter, results[0] is that ref value and not a
            // return value. The caller's variable is therefore replaced by the buffer in the
            // reply, which is a new array instance and not the one that was sent.
            BufferFileToUpload = ((byte[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUploadTemporaryFile(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string nameFileToUpload, byte[] BufferFileToUpload, System.AsyncCallback callback, object asyncState) {
            // The Begin form takes the buffer by value, since a ref argument cannot be held past
            // the Begin call. The updated buffer comes back through the out parameter of
            // EndUploadTemporaryFile.
            return this.BeginInvoke("UploadTemporaryFile", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        nameFileToUpload,
                        BufferFileToUpload}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndUploadTemporaryFile(System.IAsyncResult asyncResult, out byte[] BufferFileToUpload) {
            // This blocks until the upload completes and throws any error from it.
            object[] results = this.EndInvoke(asyncResult);
            // Element 0 is the returned buffer and is assigned to the out parameter. The array
            // passed to BeginUploadTemporaryFile is not written by the proxy.
            BufferFileToUpload = ((byte[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/UploadFile", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void UploadFile(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string applicationName, string Version, string typeVersion, string nameFileToUpload, bool saveFile) {
            // Seven values are sent and none of them is file content; the file is referred to only
            // by nameFileToUpload. applicationName, Version and typeVersion are adjacent strings,
            // so passing them in the wrong order compiles without warning.
            this.Invoke("UploadFile", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        applicationName,
                        Version,
                        typeVersion,
                        nameFileToUpload,
                        saveFile});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUploadFile(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string applicationName, string Version, string typeVersion, string nameFileToUpload, bool saveFile, System.AsyncCallback callback, object asyncState) {
            // The Begin form of UploadFile keeps the same seven-value order, including both bools.
            return this.BeginInvoke("UploadFile", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        applicationName,
                        Version,
                        typeVersion,
                        nameFileToUpload,
                        saveFile}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndUploadFile(System.IAsyncResult asyncResult) {
            // This completes UploadFile; with a void result, it is only where errors surface.
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetTypeVersionList", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetTypeVersionList(string userEncryptedCredential, bool decryptWithDynamicPrivateKey) {
            // Two values are sent: the user credential and the decryptWithDynamicPrivateKey flag.
            // The proxy only forwards the flag and does no decryption of its own.
            object[] results = this.Invoke("GetTypeVersionList", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey});
            // Element 0 is cast to string[], the same way as the other list operations.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetTypeVersionList(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetTypeVersionList sends the credential and the flag.
            return this.BeginInvoke("GetTypeVersionList", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndGetTypeVersionList(System.IAsyncResult asyncResult) {
            // This blocks until GetTypeVersionList completes and throws any error from the
            // request.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetAddress", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetAddress(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string NameApp, string NewVersion) {
            // NameApp and NewVersion are sent under these exact element names after the credential
            // pair. The case and spelling of the names are part of the request.
            object[] results = this.Invoke("GetAddress", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        NameApp,
                        NewVersion});
            // The reply string is returned without any parsing by the proxy.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetAddress(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string NameApp, string NewVersion, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetAddress sends the same four values in order.
            return this.BeginInvoke("GetAddress", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        NameApp,
                        NewVersion}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetAddress(System.IAsyncResult asyncResult) {
            // This completes GetAddress; the string result is at index 0.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/ValidateUser", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ValidateUser(string userEncryptedCredential, bool decryptWithDynamicPrivateKey) {
            // Only the credential string and its flag are sent. A rejected check comes back as
            // false, while SoapException and WebException still throw.
            object[] results = this.Invoke("ValidateUser", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginValidateUser(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, System.AsyncCallback callback, object asyncState) {
            // The Begin form of ValidateUser sends the same two values.
            return this.BeginInvoke("ValidateUser", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndValidateUser(System.IAsyncResult asyncResult) {
            // This blocks until ValidateUser completes and unboxes the bool.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/FileAlreadyInArchive", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool FileAlreadyInArchive(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string NameApp, string Version, string fileName) {
            // Five values are sent. The file is named by fileName here, unlike nameFileToUpload in
            // the upload calls, and each name is its own element on the wire.
            object[] results = this.Invoke("FileAlreadyInArchive", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        NameApp,
                        Version,
                        fileName});
            // A bool reply of false is a normal answer, not an error.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginFileAlreadyInArchive(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string NameApp, string Version, string fileName, System.AsyncCallback callback, object asyncState) {
            // The Begin form of FileAlreadyInArchive keeps the five-value order.
            return this.BeginInvoke("FileAlreadyInArchive", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        NameApp,
                        Version,
                        fileName}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndFileAlreadyInArchive(System.IAsyncResult asyncResult) {
            // This completes FileAlreadyInArchive and throws any error from the request.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetListDevice", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetListDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey) {
            // Only the credential pair is sent. The service's reply array becomes a string[], and
            // that array may be null when no element is present.
            object[] results = this.Invoke("GetListDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetListDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetListDevice sends the credential pair.
            return this.BeginInvoke("GetListDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndGetListDevice(System.IAsyncResult asyncResult) {
            // This blocks until GetListDevice completes and throws any error from it.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetLogDevice", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetLogDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string DeviceID) {
            // DeviceID is sent as a plain string after the credential pair. The proxy does not
            // check its format.
            object[] results = this.Invoke("GetLogDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        DeviceID});
            // The reply string is returned untouched.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetLogDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string DeviceID, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetLogDevice sends the same three values.
            return this.BeginInvoke("GetLogDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        DeviceID}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetLogDevice(System.IAsyncResult asyncResult) {
            // This completes GetLogDevice; element 0 is the string reply.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetListReleasedApp", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetListReleasedApp(string userEncryptedCredential, bool decryptWithDynamicPrivateKey) {
            // This has the same shape as GetListDevice; only the operation name differs.
            object[] results = this.Invoke("GetListReleasedApp", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetListReleasedApp(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetListReleasedApp sends the credential pair.
            return this.BeginInvoke("GetListReleasedApp", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndGetListReleasedApp(System.IAsyncResult asyncResult) {
            // This completes GetListReleasedApp and casts element 0 to string[].
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetListVersions", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetListVersions(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string applicationName, string strDelimiter) {
            // strDelimiter is sent to the service as another string element; the proxy never uses
            // it locally. The serializer already returns separate array items, so no splitting
            // happens on this side.
            object[] results = this.Invoke("GetListVersions", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        applicationName,
                        strDelimiter});
            // The string array comes from the reply's repeated elements.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetListVersions(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string applicationName, string strDelimiter, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetListVersions keeps the four-value order, with strDelimiter
            // last.
            return this.BeginInvoke("GetListVersions", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        applicationName,
                        strDelimiter}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndGetListVersions(System.IAsyncResult asyncResult) {
            // This blocks until GetListVersions completes and throws any error from the request.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetInfoVersion", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Release GetInfoVersion(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string pApplicationName, string pVersion) {
            // Like GetLatestVersion, this returns a Release. It differs by taking the user
            // credential with its flag and asking for a specific pVersion, not the latest.
            object[] results = this.Invoke("GetInfoVersion", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        pApplicationName,
                        pVersion});
            // XmlSerializer fills the Release from the reply element by matching member names.
            return ((Release)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetInfoVersion(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string pApplicationName, string pVersion, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetInfoVersion sends the same four values.
            return this.BeginInvoke("GetInfoVersion", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        pApplicationName,
                        pVersion}, callback, asyncState);
        }
        
        /// <remarks/>
        public Release EndGetInfoVersion(System.IAsyncResult asyncResult) {
            // This completes GetInfoVersion; the Release is at index 0.
            object[] results = this.EndInvoke(asyncResult);
            return ((Release)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/DeleteRelease", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool DeleteRelease(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string pApplicationName, string pVersion) {
            // The application name and version identify what to delete. The bool reply reports the
            // outcome, and false does not throw.
            object[] results = this.Invoke("DeleteRelease", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        pApplicationName,
                        pVersion});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginDeleteRelease(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string pApplicationName, string pVersion, System.AsyncCallback callback, object asyncState) {
            // The Begin form of DeleteRelease keeps the four-value order.
            return this.BeginInvoke("DeleteRelease", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        pApplicationName,
                        pVersion}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndDeleteRelease(System.IAsyncResult asyncResult) {
            // This blocks until DeleteRelease completes and unboxes its bool.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetListServiceProvider", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetListServiceProvider(string userEncryptedCredential, bool decryptWithDynamicPrivateKey) {
            // Only the credential pair is sent, the same as the other parameterless list calls.
            object[] results = this.Invoke("GetListServiceProvider", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetListServiceProvider(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetListServiceProvider sends the credential pair.
            return this.BeginInvoke("GetListServiceProvider", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndGetListServiceProvider(System.IAsyncResult asyncResult) {
            // This completes GetListServiceProvider and casts element 0 to string[].
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetApplicationForSP", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetApplicationForSP(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string nameServiceProvider) {
            // nameServiceProvider is a third name for the provider value, next to pServiceProvider
            // and pServiceProviderID elsewhere. The spelling used here is the element sent.
            object[] results = this.Invoke("GetApplicationForSP", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        nameServiceProvider});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetApplicationForSP(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string nameServiceProvider, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetApplicationForSP sends the same three values.
            return this.BeginInvoke("GetApplicationForSP", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        nameServiceProvider}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndGetApplicationForSP(System.IAsyncResult asyncResult) {
            // This blocks until GetApplicationForSP finishes and throws any error from it.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/GetSIMDevice", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetSIMDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string DeviceID) {
            // DeviceID follows the credential pair. The reply string is the only value read back.
            object[] results = this.Invoke("GetSIMDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        DeviceID});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetSIMDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string DeviceID, System.AsyncCallback callback, object asyncState) {
            // The Begin form of GetSIMDevice sends the same three values.
            return this.BeginInvoke("GetSIMDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        DeviceID}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetSIMDevice(System.IAsyncResult asyncResult) {
            // This completes GetSIMDevice; element 0 is the string reply.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://conv-rp.fenvilia.it/UpdateSIMDevice", RequestNamespace="https://conv-rp.fenvilia.it/", ResponseNamespace="https://conv-rp.fenvilia.it/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool UpdateSIMDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string DeviceID, string numSIM) {
            // DeviceID and numSIM are adjacent strings. Swapping them compiles but sends each
            // value under the other element name.
            object[] results = this.Invoke("UpdateSIMDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        DeviceID,
                        numSIM});
            // The bool result reports whether the service applied the update; false is returned,
            // not thrown.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUpdateSIMDevice(string userEncryptedCredential, bool decryptWithDynamicPrivateKey, string DeviceID, string numSIM, System.AsyncCallback callback, object asyncState) {
            // The Begin form of UpdateSIMDevice keeps the four-value order.
            return this.BeginInvoke("UpdateSIMDevice", new object[] {
                        userEncryptedCredential,
                        decryptWithDynamicPrivateKey,
                        DeviceID,
                        numSIM}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndUpdateSIMDevice(System.IAsyncResult asyncResult) {
            // This blocks until UpdateSIMDevice completes and throws any error from the request.
            object[] results = this.EndInvoke(asyncResult);
            // Element 0 is unboxed to bool, matching the blocking form.
            return ((bool)(results[0]));
        }
    }
}

#pragma warning restore 1591
