using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Proxy.Mono.Utility.PrxConfig
{
    /// <summary>
    /// The handler that the whole viewer shares. Its file lies in the user's application-data
    /// folder.
    /// </summary>
    public static class Global
    {
        public static ConfigHandler Handler = new ConfigHandler ( Path.Combine ( Environment.GetFolderPath ( Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify ), "Proxy", "Settings.xml" ) ) ;
    }

    /// <summary>
    /// Keeps each value, a string or a list of string dictionaries, in one plain XML file. The file
    /// is read at first use and written again on every SetValue. A key never set reads as null.
    /// </summary>
    public class ConfigHandler
    {
        public ConfigHandler ( String Path )
        {
            this.path = Path ;
        }

        public void GetValue ( String Key, out String Value )
        {
            Value = Read ( Key ) as String ;
        }

        public void GetValue ( String Key, out List<Dictionary<String, String>> Value )
        {
            Value = Read ( Key ) as List<Dictionary<String, String>> ;
        }

        public void SetValue ( String Key, String Value )
        {
            Write ( Key, Value ) ;
        }

        public void SetValue ( String Key, List<Dictionary<String, String>> Value )
        {
            Write ( Key, Value ) ;
        }

        private Object Read ( String Key )
        {
            lock ( this )
            {
                Object Value ;
                Load () ;
                values.TryGetValue ( Key, out Value ) ;
                return Value ;
            }
        }

        /// <summary>
        /// Stores the value and rewrites the whole file: a "value" element for a string, a "list"
        /// of "item" elements for a list, each item holding its entries as "value" elements.
        /// </summary>
        private void Write ( String Key, Object Value )
        {
            lock ( this )
            {
                Load () ;
                values [ Key ] = Value ;

                XElement Root = new XElement ( "settings" ) ;
                foreach ( var Pair in values )
                {
                    var List = Pair.Value as List<Dictionary<String, String>> ;
                    if ( List == null )
                    {
                        Root.Add ( ValueElement ( Pair.Key, ( String ) Pair.Value ) ) ;
                    }
                    else
                    {
                        Root.Add ( new XElement ( "list", new XAttribute ( "key", Pair.Key ),
                            List.Select ( Item => new XElement ( "item", Item.Select ( Entry => ValueElement ( Entry.Key, Entry.Value ) ) ) ) ) ) ;
                    }
                }

                Directory.CreateDirectory ( Path.GetDirectoryName ( path ) ) ;
                Root.Save ( path ) ;
            }
        }

        private void Load ()
        {
            if ( values != null )
            {
                return ;
            }

            values = new Dictionary<String, Object> () ;
            if ( !File.Exists ( path ) )
            {
                return ;
            }

            foreach ( XElement Element in XElement.Load ( path ).Elements () )
            {
                String Key = ( String ) Element.Attribute ( "key" ) ;
                if ( Element.Name == "list" )
                {
                    values [ Key ] = Element.Elements ( "item" )
                        .Select ( Item => Item.Elements ( "value" ).ToDictionary ( Entry => ( String ) Entry.Attribute ( "key" ), Entry => Entry.Value ) )
                        .ToList () ;
                }
                else
                {
                    values [ Key ] = Element.Value ;
                }
            }
        }

        private static XElement ValueElement ( String Key, String Value )
        {
            return new XElement ( "value", new XAttribute ( "key", Key ), Value ) ;
        }

        #region Fields
        private String path ;
        private Dictionary<String, Object> values ;
        #endregion
    }
}
