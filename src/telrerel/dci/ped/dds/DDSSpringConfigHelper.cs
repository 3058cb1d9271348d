using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Spring.Core.IO;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds
{
    public class DDSSpringConfigHelper : IResource
    {
        private string m_sURL;
        private bool m_IsPreDefault = false;

        public DDSSpringConfigHelper( string sURL )
        {
            m_sURL = sURL;
            if ( sURL.IndexOf( "dds://pre-default" ) != -1 )
                m_IsPreDefault = true;
        }
        public IResource CreateRelative( string relativePath )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public string Description
        {
            get { return "DCI-DDS application components"; }
        }

        public bool Exists
        {
            get { throw new Exception( "The method or operation is not implemented." ); }
        }

        public FileInfo File
        {
            get { 
                throw new Exception( "The method or operation is not implemented." ); 
            }
        }

        public bool IsOpen
        {
            get { 
                throw new Exception( "The method or operation is not implemented." ); 
            }
        }

        public Uri Uri
        {
            get { return null; }
        }

        public Stream InputStream
        {
            get {
                // The as-cast gives null when the configuration is not a DDSConfiguration, and the
                // next line then throws a NullReferenceException.
                DDSConfiguration ddsc = EntryPoint.getConfiguration() as DDSConfiguration;
                Dictionary<string, string> codeProperties = ddsc.CodeProperties;

                string sAppInfo = "";
                string sDepInfo = "";
                // In pre-default mode sDepInfo stays empty, so no child objects are emitted even
                // when $IncludeChildren is configured.
                if ( m_IsPreDefault )
                {
                    sAppInfo = string.Format( "\r\n<alias name=\"{0}\" alias=\"LocalModule\"/>", ddsc.ApplicationName ); 
                }
                else
                {
                    // With a null or empty CodeType this branch adds nothing, and the stream holds
                    // only the empty objects element.
                    if ( !string.IsNullOrEmpty( ddsc.CodeType ) )
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach ( string skey in codeProperties.Keys )
                        {
                            // Keys starting with '$' are not written as properties; of those keys
                            // only $IncludeChildren is acted on, and the others are dropped.
                            if ( skey[ 0 ] != '$' )
                            {
                                // Values are escaped, so an ampersand, quote or angle bracket in
                                // them stays part of the value.
                                sb.Append( string.Format( "<property name=\"{0}\" value=\"{1}\"/>", skey, System.Security.SecurityElement.Escape( codeProperties[ skey ] ) ) );
                            }
                            else
                            {
                                if ( skey == "$IncludeChildren" )
                                {
                                    StringBuilder sbDep = new StringBuilder();
                                    // For example "A, ,B" gives entries A, "" and B: names are
                                    // trimmed, and empty ones skipped so no object with an empty id
                                    // is emitted.
                                    string[] asModName = Array.ConvertAll( codeProperties[ skey ].Split( ',' ), sName => sName.Trim() );
                                    foreach ( string sModName in asModName )
                                    {
                                        if ( string.IsNullOrEmpty( sModName ) )
                                        {
                                            continue;
                                        }
                                        // Each child becomes an object produced by LocalModule's
                                        // getRegisteredTask, called with the child's name, so "A"
                                        // yields an object with id "A" looked up by that name.
                                        sbDep.Append( string.Format( "\r\n<object id=\"{0}\" factory-method=\"getRegisteredTask\" factory-object=\"LocalModule\"><constructor-arg name=\"sTaskName\" value=\"{0}\"/></object>\r\n", sModName ) );
                                    }
                                    sDepInfo = sbDep.ToString();
                                }
                            }
                        }

                        // The object gets the IDCIConfiguration and IDCILog objects as constructor
                        // arguments. Singleton is false only when CodeIsSingleton is exactly "0";
                        // "1", an empty string or null all give "true".
                        sAppInfo =
                            "\r\n<object id=\"" +
                                ddsc.ApplicationName +
                            "\" type=\"" +
                                ddsc.CodeType +
                            "\" singleton=\"" +
                                ( "0" == ddsc.CodeIsSingleton ? "false" : "true" ) +
                            "\"><constructor-arg ref=\"IDCIConfiguration\"/><constructor-arg ref=\"IDCILog\"/>" +
                                 sb.ToString() +
                             "</object>\r\n";
                     }
                }
                
                // The returned stream holds UTF-8 bytes and is positioned at its start; the
                // application object comes before the child objects.
                MemoryStream msReturned = new MemoryStream( Encoding.UTF8.GetBytes( string.Format( "\r\n<objects xmlns=\"http://www.springframework.net\" default-lazy-init=\"true\">{0}{1}</objects>\r\n", sAppInfo, sDepInfo ) ) );
                return msReturned;
            }
        }
    }
}
