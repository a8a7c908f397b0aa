/*
 * Turns failures and notification arrays from UPS web-service calls into CommonError and
 * CommonAlert entries and hands them to an ExtensionLibBase object. Exceptions go through
 * HandleWSException, which logs them and builds the entries. For a SOAP fault with a detail block,
 * it first calls GetErrorXMLNamespace and then ParseErrorXML to read the fault XML, and stores the
 * result through _SetClassErrorProperties. Notification arrays go through GetErrors and GetAlerts,
 * which read Code and Description by reflection. The SetUPS wrappers pass those lists to
 * SetErrorsAndAlerts. Every member is static and nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brirero.DLib.LogLib;
using Brirero.DLib.UtilityLib;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.XPath;
using System.ServiceModel;

namespace Brirero.Parcel.UPSLib
{
    internal static class UPSWebServiceFunctions
    {
        #region Convert Errors/Alerts

        /// <summary>
        /// The last three parameters are filled in automatically from the call site, so callers
        /// normally pass only service, message, extlibclass, ex and an optional transactionid; they
        /// feed the debug log line and the caller text stored with each error.
        /// </summary>
        public static void HandleWSException(string service, string message, ExtensionLibBase extlibclass, Exception ex, string transactionid = null,
                [CallerMemberName]
                string membername = null,
                [CallerFilePath]
                string sourcefilepath = null,
                [CallerLineNumber]
                int sourcelinenumber = 0)  
        {
            var ns = "http://www.ups.com/schema/xpci/1.0/error";

            // A non-empty message is logged as given; otherwise a generic text naming the runtime
            // class of extlibclass is used.
            if (!string.IsNullOrEmpty(message))
            {
                Logger.ErrorEx(message, ex);
                Logger.DebugFormat("Suspect: {0} Error caller: {1}, Error caller source file: {2}, Error caller line: {3}", extlibclass.GetType().Name,
                    membername, sourcefilepath, sourcelinenumber);
            }
            else 
            {
                Logger.ErrorEx("An exception has been raised in " + extlibclass.GetType().Name + ".", ex);
                Logger.DebugFormat("Error caller: {0}, Error caller source file: {1}, Error caller line: {2}",
                    membername, sourcefilepath, sourcelinenumber);
            }

            // The type checks use exact equality, so subclasses of SoapException or
            // CommunicationException fall through to the general branch at the end.
            if (ex.GetType() == typeof(System.Web.Services.Protocols.SoapException))
            {
                var sex = (System.Web.Services.Protocols.SoapException)ex;
                if (sex.Detail != null)
                {
                    // The namespace found in the detail block replaces the initial default so that
                    // ParseErrorXML looks for elements in the namespace the fault actually uses.
                    ns = GetErrorXMLNamespace(service, sex.Detail, "http://www.ups.com/schema/xpci/1.0/error");

                    string sev;
                    List<CommonError> res;
                    ParseErrorXML(service, sex.Detail, ns, transactionid, out sev, out res);

                    if (res != null)
                    {
                        // Besides the parsed UPS detail entry, one CRITICAL entry for the
                        // exception itself is appended; its source text is the SOAP Actor, or the
                        // exception Source when Actor is null.
                        res.Add(
                            new CommonError(sex.HResult.ToString(),
                                            message,
                                            CommonError.CommonErrorSeverityType.CRITICAL,
                                            sex != null ? sex.Message : null,
                                            extlibclass.GetType().Name + ":" + membername,
                                            sex.Actor ?? (sex != null ? sex.Source : null),
                                            transactionid));

                        extlibclass._SetClassErrorProperties(res);
                    }
                }
                else
                {
                    // A SOAP fault without a detail block has nothing to parse, so only the
                    // CRITICAL entry built from the exception is stored.
                    var res = new List<CommonError>();                   
                    res.Add(
                        new CommonError(sex.HResult.ToString(),
                                        message,
                                        CommonError.CommonErrorSeverityType.CRITICAL,
                                        sex != null ? sex.Message : null,
                                        extlibclass.GetType().Name + ":" + membername,
                                        sex.Actor ?? (sex != null ? sex.Source : null),
                                        transactionid));

                    extlibclass._SetClassErrorProperties(res);                     
                }
            }
            else if (ex.GetType() == typeof(System.ServiceModel.CommunicationException))
            {
                var cex = (System.ServiceModel.CommunicationException)ex;                
                // Communication failures produce a single entry rather than a list, passed to the
                // single-error overload of _SetClassErrorProperties.
                var res = new CommonError(cex.HResult.ToString(),
                                        message,
                                        CommonError.CommonErrorSeverityType.CRITICAL,
                                        cex.Message,
                                        extlibclass.GetType().Name + ":" + membername,
                                        cex != null ? cex.Source : null,
                                        transactionid);

                extlibclass._SetClassErrorProperties(res);
            }
            else
            {
                CommonError res = new CommonError(ex.HResult.ToString(),
                                        message,
                                        CommonError.CommonErrorSeverityType.CRITICAL,
                                        ex.Message,
                                        extlibclass.GetType().Name + ":" + membername,
                                        ex != null ? ex.Source : null,
                                        transactionid);

                extlibclass._SetClassErrorProperties(res);
            }
        }

        /// <summary>
        /// Returns the namespace URI of the first child under the root of the tree that holds
        /// ErrorXMLNode, or defaultns when the node is null, the root has no children, or that
        /// child's namespace is blank.
        /// </summary>
        public static string GetErrorXMLNamespace(string service, XmlNode ErrorXMLNode, string defaultns)
        {
            if (ErrorXMLNode == null) return defaultns;
            
            XPathNavigator navi = ErrorXMLNode.CreateNavigator();
            navi.MoveToRoot();

            if (navi.HasChildren && navi.MoveToFirstChild() && !string.IsNullOrWhiteSpace(navi.NamespaceURI))
            {
                return navi.NamespaceURI;
            }

            return defaultns;
        }


        /// <summary>
        /// Produces at most one CommonError from the first Errors/ErrorDetail block found under the
        /// tree root, and returns through Severity the last Severity text it met, or an empty
        /// string when none was found.
        /// </summary>
        public static void ParseErrorXML(string service, XmlNode ErrorXMLNode, string xmlns, string transactionid, out string Severity, out List<CommonError> Errors)
        {
            bool noprefix = false;

            XPathNavigator navi = ErrorXMLNode.CreateNavigator();
            Errors = new List<CommonError>();

            string sev = string.Empty;
            string xpath = string.Empty;
            string origval = string.Empty;

            string code = string.Empty;
            string desc = string.Empty;

            string compsev = string.Empty;

            navi.MoveToRoot();
            // noprefix becomes true when the root has no child named Errors in xmlns; every later
            // lookup then uses the "err:" prefixed name instead of the plain one.
            noprefix = !navi.MoveToChild("Errors", xmlns);

            navi.MoveToRoot();
            if (navi.MoveToChild((noprefix) ? "err:Errors" : "Errors", xmlns))
            {
                if (navi.MoveToChild((noprefix) ? "err:ErrorDetail" : "ErrorDetail", xmlns))
                {
                    // The loop visits each child of ErrorDetail in document order, so later Code
                    // and Description values replace earlier ones.
                    navi.MoveToFirstChild();
                    code = string.Empty;
                    desc = string.Empty;

                    do
                    {
                        Logger.Debug("ParseErrorXML: Current Node: " + navi.Name);

                        switch (navi.LocalName)
                        {
                            case "Severity":
                                // Severity is qualified with the service name: service "Ship" and
                                // a value "Hard" give "Ship::Hard".
                                sev = service + "::" + navi.Value;
                                break;

                            case "PrimaryErrorCode":
                            case "SubErrorCode":
                                // Both fields are cleared before reading, so a code element
                                // without a Description leaves desc empty instead of carrying an
                                // earlier value. MoveToParent returns the navigator to the code
                                // element so that MoveToNext keeps walking the siblings.
                                code = string.Empty;
                                desc = string.Empty;
                                if (navi.MoveToChild((noprefix) ? "err:Code" : "Code", xmlns))
                                {
                                    code = navi.Value;
                                    navi.MoveToParent();
                                }

                                if (navi.MoveToChild((noprefix) ? "err:Description" : "Description", xmlns))
                                {
                                    desc = navi.Value;
                                    navi.MoveToParent();
                                }
                                break;

                            case "Location":

                                if (navi.MoveToChild((noprefix) ? "err:XPathOfElement" : "XPathOfElement", xmlns))
                                {
                                    xpath = navi.Value;
                                    navi.MoveToParent();
                                }

                                if (navi.MoveToChild((noprefix) ? "err:OriginalValue" : "OriginalValue", xmlns))
                                {
                                    origval = navi.Value;
                                    navi.MoveToParent();
                                }

                                // Builds a quoted pair from the location: XPathOfElement
                                // "Shipment/Weight" and OriginalValue "0" give "Shipment/Weight" =
                                // "0", with each part in double quotes.
                                compsev = $"\"{xpath}\" = \"{origval}\"";
                                break;
                        }


                    } while (navi.MoveToNext());

                    if (string.IsNullOrEmpty(compsev)) 
                        compsev = "";

                    // The single entry holds the last code and description read, the location text
                    // and the qualified severity, plus the name of the node the loop stopped on.
                    Errors.Add(new CommonError(code, desc, CommonError.CommonErrorSeverityType.ERROR, compsev, sev, navi.Name, transactionid));
                }
            }


            Severity = sev;
        }

        #endregion


        #region Set Errors and Warnings

        /// <summary>
        /// Only alerts are set; null is passed for the errors list.
        /// </summary>
        public static void SetUPSAlerts<T>(ExtensionLibBase extlibclass, T[] notifications, string transactionid = null) where T: class
        {
            var alerts = GetAlerts(notifications, transactionid);

            extlibclass.SetErrorsAndAlerts(null, alerts);            
        }

        public static void SetUPSAlerts<T>(ExtensionLibBase extlibclass, T notification, string transactionid = null) where T : class
        {

            // A single notification is wrapped in a one-element array so that it goes through the
            // same reflection path as the array overloads.
            var rmm = new T[] { notification };
            var alerts = GetAlerts(rmm, transactionid);

            extlibclass.SetErrorsAndAlerts(null, alerts);
        }

        public static void SetUPSErrorsAndAlerts<T>(ExtensionLibBase extlibclass, T[] notifications, string transactionid = null) where T : class
        {
            // The same notifications are read twice, once as ERROR entries and once as WARNING
            // alerts, and both lists are handed over together.
            var errs = GetErrors(notifications, transactionid);
            var alerts = GetAlerts(notifications, transactionid);

            extlibclass.SetErrorsAndAlerts(errs, alerts);
        }


        public static void SetUPSErrorsAndAlerts<T>(ExtensionLibBase extlibclass, T notification, string transactionid = null) where T : class
        {
            var rmm = new T[] { notification };
            var errs = GetErrors(rmm, transactionid);
            var alerts = GetAlerts(rmm, transactionid);

            extlibclass.SetErrorsAndAlerts(errs, alerts);
        }

        #endregion


        #region Errors & Alerts

        /// <summary>
        /// Returns an empty list for a null array. For an empty array, GetUpperBound(0) is -1, so
        /// the loop does not run and the list is also empty.
        /// </summary>
        public static List<CommonError> GetErrors<T>(T[] notifications, string transactionid = null) where T : class
        {
            List<CommonError> err = new List<CommonError>();

            if (notifications == null)
            {
                return err;
            }
            else
            {
                // The runtime array type is used instead of T. An array's Get(int) method returns
                // the element type, so the Code and Description properties are looked up on that
                // element type.
                var tp = notifications.GetType();

                if (tp.IsArray)
                {

                    // Retrieve the method named "Get" from the array type
                    var get = tp.GetMethod("Get");

                    // Check if the "Get" method exists              
                    if (get != null)
                    {
                        tp = get.ReturnType; // Retrieve the element type from the method's return type
                    }
                }

                // The element type must have readable Code and Description properties whose values
                // cast to string; a missing property leaves pinfo or pdesc null and the first
                // GetValue call throws.
                var pinfo = tp.GetProperty("Code");
                var pdesc = tp.GetProperty("Description");

                for (int i = 0; i <= notifications.GetUpperBound(0); i++)
                {
                    var code = (string)pinfo.GetValue(notifications[i]);
                    var desc = (string)pdesc.GetValue(notifications[i]);
                    var sev = CommonError.CommonErrorSeverityType.ERROR;

                    // Each element becomes one ERROR entry with only code, description and
                    // transaction id filled in. An empty transactionid is stored as null.
                    err.Add(new CommonError(code, desc, sev, null, null, null, string.IsNullOrEmpty(transactionid) ? null : transactionid));
                }
            }

            return err;
        }

        /// <summary>
        /// Works like GetErrors but creates CommonAlert entries with WARNING severity from the same
        /// Code and Description properties.
        /// </summary>
        public static List<CommonAlert> GetAlerts<T>(T[] notifications, string transactionid = null) where T : class
        {
            List<CommonAlert> err = new List<CommonAlert>();

            if (notifications == null)
            {
                return err;
            }
            else
            {
                var tp = notifications.GetType();

                if (tp.IsArray)
                {

                    // Retrieve the method named "Get" from the array type
                    var get = tp.GetMethod("Get");

                    // Check if the "Get" method exists              
                    if (get != null)
                    {
                        tp = get.ReturnType; // Retrieve the element type from the method's return type
                    }
                }

                // Both property lookups happen once per call, not once per element, because every
                // element of the array shares the element type resolved above.
                var pinfo = tp.GetProperty("Code");
                var pdesc = tp.GetProperty("Description");

                for (int i = 0; i <= notifications.GetUpperBound(0); i++)
                {
                    var code = (string)pinfo.GetValue(notifications[i]);
                    var desc = (string)pdesc.GetValue(notifications[i]);
                    var sev = CommonAlert.CommonAlertSeverityType.WARNING;

                    // CommonAlert takes one argument fewer than CommonError here; an empty
                    // transactionid is stored as null, as in GetErrors.
                    err.Add(new CommonAlert(code, desc, sev, null, null, string.IsNullOrEmpty(transactionid) ? null : transactionid));
                }
            }

            return err;
        }
        #endregion

    }
}
