/*
 * Wraps one XElement and answers each interface member from the attribute named like that member,
 * since CallerMemberName passes the property name to the Str, Int, Dbl and Bool helpers. A missing
 * attribute gives an empty string, 0, 0.0 or the stated default, while a present but malformed
 * value makes the parse throw. Nothing is cached: every property read queries the element again,
 * and Children, Child and Table build fresh wrappers or tables on each call. Child elements supply
 * name-to-value tables and nested descriptions such as stations, functional blocks, Cbus entries
 * and cameras.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

using melvania.sc.HWCameras;
using melvania.sc.HWCore;
using melvania.sc.ScanLib;

namespace melvania.lib.RelPRV
{
    /// <summary>
    /// One element of the RPR file (module, functional block, station, station block, configuration,
    /// deflection info). Each interface member is the element's attribute of the same name; tables
    /// (setups, ADC parameters) are child elements with Name and Value attributes.
    /// </summary>
    public class PrvDescription : IModuleDescription, IFBlockDsp, IHVData, IDeflectionModuleDescription,
        IEncoderParameters, IDspMirrorParameters, IDspPanParameters, ITmlMirrorParameters, ITmlPanParameters, ITSensorDescription,
        IFBCBUSDataStreamDescription, IFSynthStationDescriptionEx, IFBCameraData, IDeflectionInfo, IPrvConfiguration, IPrvCbusParam,
        IBY73ModuleDescription, IBA83ModuleDescription, ICBUSModuleDescription, IProcessorDescr, IStationDescription, IFBCameraSetData
    {
        /// <summary>
        /// The wrapped element; the same instance answers for every interface the class implements.
        /// </summary>
        public readonly XElement Element;

        public PrvDescription(XElement element)
        {
            Element = element;
        }

        /// <summary>
        /// Type name of the builder that turns this module or block description into objects.
        /// </summary>
        public string Builder => Str();

        public string Id => Str();
        public string Name => Str();
        public string SerialNumber => Str();
        /// <summary>
        /// Enabled is the one Bool member here that defaults to true when its attribute is missing.
        /// </summary>
        public bool Enabled => Bool(true);
        public string Role => Str();
        public string PacketId => Str();
        public string BoardVer => Str();
        public int MaintCode => Int();
        public double Fcrystal => Dbl();

        /// <summary>
        /// Both read the Setup children of the same element, so GlobalSetup and MotorSetup return
        /// equal content.
        /// </summary>
        public Dictionary<string, object> GlobalSetup => Setup();
        public Dictionary<string, object> MotorSetup => Setup();

        public double T0 => Dbl();
        public double A => Dbl();
        public double B => Dbl();
        public int HV_V0 => Int();
        public bool HasAutoMode => Bool();
        public bool Auto => Bool();

        /// <summary>
        /// These return the object itself, because the class implements the parameter interfaces
        /// directly.
        /// </summary>
        public IDeflectionParameters DeflectionParameters => this;
        public IEncoderParameters EncoderParameters => this;
        public double EncoderDivider => Dbl();
        public int EncoderCount => Int();

        public double MaxSpeed => Dbl();
        public double MinSpeed => Dbl();
        public double ParkingPosition => Dbl();
        public double Acceleration => Dbl();
        public double TargetingSpeed => Dbl();
        public double ReturnSpeed => Dbl();
        public double TimeCorr => Dbl();
        public double VelocityFactor => Dbl();
        public bool ParkingPositionSpecified => Bool();
        public bool UseMotionStatus => Bool();
        public bool HallSensorPresent => Bool();
        public bool SecondaryEncoderEnabled => Bool();
        public bool bMirrorDown => Bool();
        public bool CompletePass => Bool();
        public bool InputAxisEncoderCountSpecified => Bool();
        public bool HallEmulationPresent => Bool();
        public bool HallEmulationCodePresent => Bool();
        public int PhaseOffset => Int();
        public int HallMap => Int();
        public int XilDivider => Int();
        public int GearBox => Int();
        public int RotationAccuracy => Int();
        public int InputAxisEncoderCount => Int();
        public int DebugMode => Int();
        public int TmlAxis => Int();
        public int ResetTime => Int();
        public int TmlPort => Int();
        public int HallEmulationOffset => Int();
        public int HallEmulationCode => Int();
        /// <summary>
        /// Each read builds a new Hashtable; changes to it are not written back to the element.
        /// </summary>
        public Hashtable TmlSetup => Table("TmlSetup");
        public Hashtable TmlSetupPos => Table("TmlSetupPos");
        public Hashtable TmlSetupWork => Table("TmlSetupWork");

        public double HAngle => Dbl();

        public double AX => Dbl();
        /// <summary>
        /// Splits on commas and spaces, dropping empty pieces, and parses each piece as decimal or
        /// 0x hex: "0x10, 5" gives {16, 5}. A missing or empty attribute gives null, and a bad
        /// piece throws.
        /// </summary>
        public int[] MarkerAngles => Str() == "" ? null : Str().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseInt).ToArray();
        public bool EncHaveSupport => Bool();
        public int SupportStart => Int();
        public int SupportEnd => Int();

        public object GetOscillators()
        {
            return Table("Oscillator");
        }

        public int GetCbusValue(int index, string name)
        {
            // GetCbusParams returns a PrvDescription or null, so the cast holds; Value is then
            // read from that Cbus element's own Value attribute.
            PrvDescription c = (PrvDescription)GetCbusParams(index, name);
            if (c == null)
                throw new KeyNotFoundException(string.Format("No value of {0} in configuration {1}", name, Name));
            return c.Value;
        }

        public IPrvCbusParam GetCbusParams(int index, string name)
        {
            // First Cbus child whose Name and Index both match; a missing Index attribute reads as
            // 0, so it matches index 0.
            return Children("Cbus").FirstOrDefault(c => c.Name == name && c.Index == index);
        }

        public int Index => Int();
        public int Value => Int();

        /// <summary>
        /// Enum.Parse throws on an empty or unknown name, so reading ConvMode needs the attribute
        /// to be present.
        /// </summary>
        public CONVMODE ConvMode => (CONVMODE)Enum.Parse(typeof(CONVMODE), Str());

        public IProcessorDescr ProcessorDescr => this;

        /// <summary>
        /// A CBUS_ID member name, or a raw station id number.
        /// </summary>
        public CBUS_ID ID
        {
            get
            {
                string v = Str();
                int n;
                // "5" gives (CBUS_ID)5 even when no member has that value; any non-numeric text
                // must name a member exactly, or Enum.Parse throws.
                return int.TryParse(v, out n) ? (CBUS_ID)n : (CBUS_ID)Enum.Parse(typeof(CBUS_ID), v);
            }
        }

        public int ADDR => Int();
        public int Version => Int();
        public int FIRMWARE_CSM => Int();
        public int Diag => Int();

        public IStationDescription GetStation(string name)
        {
            // Null when no Station child carries that Name.
            return Child("Station", name);
        }

        public IFBDescription GetFBDescription(string name)
        {
            return Child("FB", name);
        }

        public Hashtable ADC10Parameters()
        {
            return Table("Adc10");
        }

        public object OptionalParameters()
        {
            return Table("Optional");
        }

        /// <summary>
        /// The Camera child elements of a camera-set block, with their Type, HAngle and DirAngle attributes.
        /// </summary>
        public USBCameraData[] Cameras => Children("Camera")
            .Select(c => new USBCameraData { Type = c.Str("Type"), HAngle = c.Dbl("HAngle"), DirAngle = c.Dbl("DirAngle") }).ToArray();

        /// <summary>
        /// Deferred: the wrappers are created each time the sequence is enumerated, reflecting the
        /// element's current children.
        /// </summary>
        public IEnumerable<PrvDescription> Children(string tag)
        {
            return Element.Elements(tag).Select(e => new PrvDescription(e));
        }

        public PrvDescription Child(string tag, string name)
        {
            // Name comparison is exact and case-sensitive; a child without a Name attribute
            // matches only an empty name.
            return Children(tag).FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// Table of the child elements with the given tag: Name → typed Value.
        /// </summary>
        public Hashtable Table(string tag)
        {
            // A child without a Name attribute gives a null key, which Hashtable rejects with an
            // exception; when a name repeats, the last child's value wins.
            Hashtable t = new Hashtable();
            foreach (XElement e in Element.Elements(tag))
                t[(string)e.Attribute("Name")] = Typed((string)e.Attribute("Value"));
            return t;
        }

        private Dictionary<string, object> Setup()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Copies the Setup table into a typed dictionary; the order of keys follows the
            // Hashtable, not the file.
            foreach (DictionaryEntry e in Table("Setup"))
                d[(string)e.Key] = e.Value;
            return d;
        }

        /// <summary>
        /// An integer literal (decimal or 0x hex) gives an Int32, a literal with a point a Double,
        /// anything else the string itself.
        /// </summary>
        public static object Typed(string v)
        {
            int i;
            double d;
            // Traced: "42" gives 42, "0x1F" gives 31, "1.5" gives 1.5, while "1e3" stays a string
            // because it has no point, and "3000000000" overflows Int32 and, lacking a point, also
            // stays a string.
            if (v == null)
                return null;
            if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                return i;
            // The prefix check is case-sensitive, so "0X1F" stays a string; a hex parse fills all
            // 32 bits, so "0xFFFFFFFF" gives -1.
            if (v.StartsWith("0x") && int.TryParse(v.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out i))
                return i;
            if (v.Contains(".") && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            return v;
        }

        private static int ParseInt(string v)
        {
            // Unlike Typed, text that is neither decimal nor 0x hex throws here instead of falling
            // back to a string.
            return v.StartsWith("0x") ? Convert.ToInt32(v.Substring(2), 16) : int.Parse(v, CultureInfo.InvariantCulture);
        }

        protected string Str([CallerMemberName] string name = null)
        {
            // Casting a missing attribute to string yields null, replaced by the empty string.
            return (string)Element.Attribute(name) ?? "";
        }

        protected int Int([CallerMemberName] string name = null)
        {
            XAttribute a = Element.Attribute(name);
            return a == null ? 0 : ParseInt(a.Value);
        }

        protected double Dbl([CallerMemberName] string name = null)
        {
            XAttribute a = Element.Attribute(name);
            // Invariant culture makes the point the decimal separator whatever the machine's
            // locale.
            return a == null ? 0.0 : double.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        protected bool Bool(bool dflt = false, [CallerMemberName] string name = null)
        {
            XAttribute a = Element.Attribute(name);
            // bool.Parse accepts true or false in any letter case, ignoring surrounding
            // whitespace; "1" or "yes" throws.
            return a == null ? dflt : bool.Parse(a.Value);
        }
    }
}
