/*
 * Loads an IXmlConfig object from an XML file with DTDs prohibited and no external resolver, calls
 * its OnLoaded hook, and records the file name so a later Save writes back to the same path. On
 * any failure it returns either a fresh instance or default(T), depending on createNew; without
 * createNew no file name is set.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace norlania.lib.system
{
  /// <summary>
  /// Config loader for XmlConfig objects
  /// </summary>
  public class XmlConfigLoader<T> : BasicConfigLoader where T : IXmlConfig, new()
  {
    public static T Load(string fileName, bool createNew)
    {
      T config;
      try
      {
      
          XmlSerializer ser = new XmlSerializer(typeof(T)); //XmlSerializer wants a type to serialize
          using (FileStream stream = new FileStream(fileName, FileMode.Open))
          {
              XmlReaderSettings settings = new XmlReaderSettings();
              settings.DtdProcessing = DtdProcessing.Prohibit;
              settings.XmlResolver = null;
              using (XmlReader reader = XmlReader.Create(stream, settings))
              {
                  config = (T)ser.Deserialize(reader);
              }
          }
          config.OnLoaded();
      }
      catch (Exception)
      {
          if (createNew)
          {
              // default(T) is non-null only for a value-type T, so reference types get new T();
              // OnLoaded is not called on this path.
              if (default(T) != null)
              {
                  config = default(T);
              }
              else
                  config = new T();
          }
          else
              return default(T);
      }
      config.SetFileName(fileName);
      return config;
    }
    
  }
}
