using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.IO;
using System.Reflection;

namespace norlania.lib.system
{
    public interface IXmlConfig
    {
        void SetFileName(string fn);
        string GetFileName();
        bool Save();
        void OnLoaded();
    }

    /// <summary>
    /// Simple XmlConfiguration object
    /// Creates a new empty config file or loads the content
    /// </summary>
    [DataContract]
    public class XmlConfig : IXmlConfig
    {
        [XmlIgnore]
        string fileName;

        public XmlConfig(string fn)
        {
            fileName = fn;
        }

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer and XmlConfigLoader; the loader
        /// later replaces the name.
        /// </summary>
        public XmlConfig()
            :this("none.txt")
        {
        }

        public void SetFileName(string fn)
        {
            fileName = fn;
        }

        public string GetFileName()
        {
            return fileName;
        }
        public bool Save()
        {
            try
            {
                Type type = this.GetType();
                // Serializes the runtime type so that properties of subclasses are written too.
                XmlSerializer ser = new XmlSerializer(type);
                // Create overwrites an existing file. Any failure makes Save return false instead
                // of throwing.
                using (System.IO.FileStream stream = new FileStream(fileName, System.IO.FileMode.Create))
                    ser.Serialize(stream, this); //XmlSerializer wants an object to serialize
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called by XmlConfigLoader after a successful read, for fixing up values after loading.
        /// </summary>
        public virtual void OnLoaded()
        {
        }
    }

    /// <summary>
    /// Serializable data handling for objects that have almost identical properties
    /// </summary>
    [DataContract]
    public class SPCDataContract : XmlConfig
    {
        /// <summary>
        /// Moves data from this instance to obj
        /// Only moves the members that  are defined by <obj>
        /// </summary>
        /// <typeparam name="TI"> Must be an interface type!</typeparam>
        public void To<TI>(TI obj)
        {
            if (this is TI)
            {
                Type t = typeof(TI);
                PropertyInfo[] propInfo = GetAllProperties(t);
                foreach (PropertyInfo p in propInfo)
                {
                    p.SetValue(obj, p.GetValue(this,null), null);
                }
            }
        }

        /// <summary>
        /// Compares only the properties of TI. Two nulls are equal; null against a value is not.
        /// Returns false if this object does not implement TI.
        /// </summary>
        public bool EqualTo<TI>(TI obj)
        {
            if (this is TI)
            {
                Type t = typeof(TI);
                PropertyInfo[] propInfo = GetAllProperties(t );
                foreach (PropertyInfo p in propInfo)
                {
                    var sv = p.GetValue(this, null);
                    var ov = p.GetValue(obj, null);
                    if (sv == null || ov == null)
                    {
                        if (ov != sv) return false;
                        continue;
                    }
                    // Uses the value's own Equals, so reference types without an override are
                    // compared by reference.
                    if (!sv.Equals(ov)) return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Moves data into this instance from obj
        /// Only moves the members that are defined by <obj>
        /// </summary>
        /// <typeparam name="TI">Must be an interface type</typeparam>
        public void From<TI>(TI obj)
        {
            if (this is TI)
            {
                Type t = typeof(TI);
                PropertyInfo[] propInfo = GetAllProperties(t);
                foreach (PropertyInfo p in propInfo)
                {
                    p.SetValue(this, p.GetValue(obj,null), null);
                }
            }
        }

        /// <summary>
        /// Static form of From: copies TI's properties from obj into o and returns o, or returns o
        /// untouched if it does not implement TI.
        /// </summary>
        public static T From<TI, T>(TI obj, T o)
        {
            if (o is TI)
            {
                Type t = typeof(TI);
                PropertyInfo[] propInfo = GetAllProperties(t);
                foreach (PropertyInfo p in propInfo)
                {
                    p.SetValue(o, p.GetValue(obj,null), null);
                }
            }
            return o;
        }

        //You can use Reflection to retrieve all properties that == Type has. 
        static PropertyInfo[] GetAllProperties(Type t)
        {
            if (t.IsInterface)
            {
                // Type.GetProperties on an interface leaves out inherited interface properties, so
                // they are added one by one. GetInterfaces already lists all of them, even
                // indirect ones.
                List<PropertyInfo> pi = new List<PropertyInfo>(t.GetProperties());
                foreach (Type t2 in t.GetInterfaces())
                {
                    pi.AddRange(t2.GetProperties());
                }
                return pi.ToArray();
            }
            return t.GetProperties();
        }
    }
}
