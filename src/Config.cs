/*
 * Holds the service's listener port, logging flag and Seltalor3_IP, loaded from an ASCII-encoded
 * XML blob stored as a binary value under HKLM. Load takes the object lock and runs LoadPrivate,
 * which opens or creates the key, reads the value, parses it and hands the document to LoadXml.
 * When the value is absent, unparsable or fails validation, WriteDefaultsToRegistry resets the
 * fields and writes a fresh default blob back. The getters take the same lock, so a reader never
 * sees a half-finished load, and failures are reported as text appended to the caller's errors
 * list.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Collections.Generic;

using Microsoft.Win32;

namespace LanleTor
{
    class Config
    {
        const int _defaultListenerPort = 8081;
        const bool _defaultLogActivated = false;
        const string _defaultSeltalor3_IP = "0.0.0.0";
        const string _registryKey = "Software\\\\LanleTor";
        const string _registrySettings = "Settings";

        /// <summary>
        /// Element names for the stored XML, nested as ConfigData/General/ListenerPort,
        /// LogActivated and Seltalor3_IP; LoadXml reads and WriteDefaultsToRegistry writes these
        /// same names, so renaming one changes the stored format.
        /// </summary>
        string _strXmlTagRoot = "ConfigData";
        string _strXmlTagGeneral = "General";
        string _strXmlTagGeneral_ListenerPort = "ListenerPort";
        string _strXmlTagGeneral_LogActivated = "LogActivated";
        string _strXmlTagGeneral_Seltalor3_IP = "Seltalor3_IP";

        int _listenerPort = _defaultListenerPort;
        string _strSeltalor3_IP = _defaultSeltalor3_IP;

        bool _logActivated = false;

        public Config()
        {
        }

        public int ListenerPort
        {
            get
            {
                lock (this)
                {
                    return _listenerPort;
                }
            }
        }

        public bool LogActivated
        {
            get
            {
                lock (this)
                {
                    return _logActivated;
                }
            }
        }

        public string Seltalor3_IP
        {
            get
            {
                lock (this)
                {
                    return _strSeltalor3_IP;
                }
            }
        }

        /// <summary>
        /// XPath of the General element directly under the root, /ConfigData/General; a document
        /// with any other root element gives no match, so LoadXml fails.
        /// </summary>
        private string XmlFindTagGeneral
        {
            get
            {
                return string.Format("/{0}/{1}", _strXmlTagRoot, _strXmlTagGeneral);
            }
        }

        /// <summary>
        /// Returns false only when the registry key cannot be opened or its value cannot be read;
        /// missing or damaged settings are replaced by defaults and still return true, because
        /// WriteDefaultsToRegistry returns true. A null errors list is replaced by a local one, so
        /// the messages are then discarded.
        /// </summary>
        public bool Load(List<string> errors)
        {
            if (errors == null)
            {
                errors = new List<string>();
            }

            bool bResult = false;

            // Held for the whole load so the locked getters cannot observe fields that LoadXml has
            // set only partly.
            lock (this)
            {
                bResult = LoadPrivate(errors);
            }

            return bResult;
        }

        private bool LoadPrivate(List<string> errors)
        {
            RegistryKey rk = null;
            Byte[] baEncodedData = null;
            object oEncodedData = null;

            //lee el registro
            try
            {
                // CreateSubKey opens the key or creates it, so a first run with no key reaches the
                // no-configuration branch below rather than failing here.
                rk = Registry.LocalMachine.CreateSubKey(_registryKey);
            }
            catch (Exception ex)
            {
                //ponemos valores por defecto
                _listenerPort = _defaultListenerPort;
                _logActivated = _defaultLogActivated;
                _strSeltalor3_IP = _defaultSeltalor3_IP;

                //erroes
                errors.Add(ex.Message);
                errors.Add("Can't load settings from registry. Reset to defaults.");
                return false;
            }

            //verificamos el acceso al registro
            if (rk == null)
            {
                //ponemos valores por defecto
                _listenerPort = _defaultListenerPort;
                _logActivated = _defaultLogActivated;
                _strSeltalor3_IP = _defaultSeltalor3_IP;

                //erroes
                errors.Add("Can't load create registry key. Reset to defaults.");
                return false;
            }

            //leemos el registro de configuracion
            try
            {
                oEncodedData = rk.GetValue(_registrySettings, null);
            }
            catch (Exception ex)
            {
                //ponemos valores por defecto
                _listenerPort = _defaultListenerPort;
                _logActivated = _defaultLogActivated;
                _strSeltalor3_IP = _defaultSeltalor3_IP;

                //erroes
                errors.Add(ex.Message);
                errors.Add("Can't read settings from registry. Reset to defaults.");
                return false;
            }

            // The key is closed before any default write; WriteDefaultsToRegistry reopens it
            // itself rather than writing through this handle.
            rk.Close();

            // Anything other than a binary value, including a missing value (null) or a string
            // value, counts as no configuration.
            if (oEncodedData is byte[])
            {
                //cargamos la configuracion
                baEncodedData = (Byte[])oEncodedData;
            }
            else
            {
                //no hay configuracion, ponemos la por defecto
                return WriteDefaultsToRegistry(rk, errors);
            }

            //decodificamos
            string strXml = System.Text.Encoding.ASCII.GetString(baEncodedData);

            //convertimos de xml
            XmlDocument doc = new XmlDocument();
            // ASCII decoding turns any byte above 127 into '?', so only ASCII content survives the
            // round trip; a parse failure falls through to defaults.
            try { doc.LoadXml(strXml); }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
                errors.Add("Damaged registry settings. Reset to defaults.");
                return WriteDefaultsToRegistry(rk, errors);
            }

            //cargamos la configuracion
            if (!LoadXml(ref doc, errors))
            {
                errors.Add("Faulty registry settings. Reset to defaults.");
                return WriteDefaultsToRegistry(rk, errors);
            }

            return true;
        }

        /// <summary>
        /// Validates and copies in one pass, so on a false return some fields may already hold new
        /// values; the callers then reset all three through WriteDefaultsToRegistry. Only the first
        /// General element is read.
        /// </summary>
        private bool LoadXml(ref XmlDocument xmlDoc, List<string> errors)
        {
            XmlNodeList xnlGeneral;
            XmlNode xnSettings;
            XmlNode xn;

            xnlGeneral = xmlDoc.SelectNodes(XmlFindTagGeneral);
            if (xnlGeneral == null || xnlGeneral.Count < 1)
            {
                return false; //error
            }

            xnSettings = xnlGeneral[0];

            //ListenerPort:
            xn = xnSettings[_strXmlTagGeneral_ListenerPort];
            if (xn == null || string.IsNullOrWhiteSpace(xn.InnerText))
            {
                return false; //error
            }

            _listenerPort = Server.Tool.ToInt(xn.InnerText);
            // Accepted range is 1 to 65534: text 8081 gives port 8081, while 0 or 65535 fails the
            // load and forces defaults.
            if (_listenerPort < 1 || _listenerPort > 65534)
            {
                return false; //error
            }

            //LogActivated:
            xn = xnSettings[_strXmlTagGeneral_LogActivated];
            // A missing LogActivated element falls back to the default, false.
            if (xn != null)
            {
                _logActivated = Server.Tool.ToBool(xn.InnerText);
            }
            else
            {
                _logActivated = _defaultLogActivated;
            }

            //Seltalor3_IP:
            xn = xnSettings[_strXmlTagGeneral_Seltalor3_IP];
            // Unlike the other fields, a missing Seltalor3_IP element leaves the current value in
            // place, so on a reload it keeps whatever the previous load set.
            if (xn != null)
            {
                _strSeltalor3_IP = xn.InnerText;
            }

            return true; //ok
        }

        /// <summary>
        /// Resets all three fields, serialises them with the element names LoadXml expects, encodes
        /// the XML as ASCII and stores it as a binary value. The rk argument is replaced, since the
        /// key is reopened inside the try. Returns true whether or not the write succeeded; a
        /// failed write only adds two messages to errors.
        /// </summary>
        private bool WriteDefaultsToRegistry(RegistryKey rk, List<string> errors)
        {
            _listenerPort = _defaultListenerPort;
            _logActivated = _defaultLogActivated;
            _strSeltalor3_IP = _defaultSeltalor3_IP;

            //armar defaults en xml
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xnXml = xmlDoc.CreateElement(_strXmlTagRoot);
            xmlDoc.AppendChild(xnXml);

            XmlNode xnG = xmlDoc.CreateElement(_strXmlTagGeneral);
            xnXml.AppendChild(xnG);

            XmlNode xn = xmlDoc.CreateElement(_strXmlTagGeneral_ListenerPort);
            xnG.AppendChild(xn);

            // bool.ToString gives True or False, and that text is what the stored LogActivated
            // element holds.
            xn.InnerText = _listenerPort.ToString();

            xn = xmlDoc.CreateElement(_strXmlTagGeneral_LogActivated);
            xnG.AppendChild(xn);

            xn.InnerText = _logActivated.ToString();

            xn = xmlDoc.CreateElement(_strXmlTagGeneral_Seltalor3_IP);
            xnG.AppendChild(xn);

            xn.InnerText = _strSeltalor3_IP;

            //extraemos el xml como string
            string strXml = xmlDoc.DocumentElement.OuterXml;

            //codificamos
            Byte[] encodedData = System.Text.Encoding.ASCII.GetBytes(strXml);

            //grabamos en el registro
            try
            {
                rk = Registry.LocalMachine.CreateSubKey(_registryKey);
                rk.SetValue(_registrySettings, encodedData);
                rk.Close();
            }
            catch (Exception ex)
            {
                errors.Add("Can't load settings from registry");
                errors.Add(ex.Message);
            }

            return true; //ok
        }
    }
}
