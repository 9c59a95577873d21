/*
 * Shared definitions for device handling: enums for device classes, types, groups, error codes,
 * fan modes and model types; TextObject, a value type that holds any value as one nullable string
 * and converts implicitly to and from numbers, booleans, Guids, pointers and arrays; and Udid,
 * which derives GUIDs from a name and a parent GUID. TextObject stores null for a null or empty
 * source, so an unset value reads back as the target type's zero, empty string or null array.
 * Udid's static constructor seeds a root GUID from a network adapter address, and Generate uses
 * that root whenever no parent is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using System.Drawing.Drawing2D;
using System.Net.Sockets;

using BelmeVo;

namespace BelmeVo
{
    /// <summary>
    /// Invalid is -1, so Bridge is 0 and each later member counts up from there.
    /// </summary>
    public enum DeviceClass
    {
        Invalid = -1,
        Bridge,
        Device,
        Node
    }

    /// <summary>
    /// None is -1, so Fan is 0 and PMBus is 6.
    /// </summary>
    public enum DeviceType
    {
        None = -1,
        Fan,
        Pump,
        Led,
        Power,
        Percent,
        Temp,
        PMBus
    }

    /// <summary>
    /// None is explicitly 0, so an unassigned DeviceGroup field reads as None; AFP is 1 and
    /// NewCooling 10.
    /// </summary>
    public enum DeviceGroup
    {
        None = 0,
        AFP,
        Cooling,
        PSU,
        CPU,
        GPU,
        HDD,
        Robbins,
        Old,
        Hub,
        NewCooling
    }

    public enum ErrorCode
    {
        None = 0,
        DeviceNotPresent = 1,
        UpdatePending = 2
    }

    /// <summary>
    /// Invalid is -1, so an unassigned FanMode field holds 0, which is Quiet, not Invalid.
    /// </summary>
    public enum FanMode
    {
		Invalid = -1,
        Quiet,
        Balanced,
        Performance,
        Custom,
        Rpm,
        Pwm,
        Maximum,
        Default
    }

    /// <summary>
    /// Same names and values as DeviceClass, but the two are distinct types and need a cast between
    /// them.
    /// </summary>
    public enum ModelType
    {
        Invalid = -1,
        Bridge,
        Device,
        Node
    }

    [Serializable]
    public struct TextObject
    {
        /// <summary>
        /// Null means unset, so default(TextObject) and Empty compare equal.
        /// </summary>
        private string data;

        /// <summary>
        /// Casts o straight to string, so any other runtime type throws InvalidCastException;
        /// assigning a new struct to this zeroes the fields first.
        /// </summary>
        private TextObject(Object o)
        {
            this = new TextObject();
            this.data = (string)o;
        }


		public static TextObject Empty { get { return TextObject.NewTextObject(null); } }
		/// <summary>
		/// Seeds with 17 and multiplies by 23 before adding the string's hash, so an unset value
		/// hashes to 391; equal data always gives equal hashes, matching Equals.
		/// </summary>
		public override int GetHashCode()
		{
			int hashCode = 17;
			hashCode = hashCode * 23 + (data != null ? (data).GetHashCode () : 0);
			return hashCode;
		}

		/// <summary>
		/// Both null and "" become null; anything else is stored as its ToString text, e.g. true
		/// becomes "True" and 2.5 is written with the current culture's decimal separator.
		/// </summary>
		private static TextObject NewTextObject(Object o)
        {
            TextObject textObj = new TextObject();
            if (o == null)
            {
                textObj.data = null;
                return textObj;
            }

            if (o.GetType() == typeof(String))
            {
                if (String.IsNullOrEmpty((string)o))
                {
                    textObj.data = null;
                    return textObj;

                }
            }

            textObj.data = o.ToString();
            return textObj;

        }

        public void Clear()
        {
            this.data = null;
            return;
        }

        /// <summary>
        /// The runtime type must be exactly TextObject, so passing a plain string returns false
        /// even for the same text; the data comparison is ordinal and case-sensitive.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // Check for null values and compare run-time types.
            if (obj == null)
                return false;

            if (obj.GetType() != typeof(TextObject))
                return false;

            if (((TextObject)obj).data == this.data)
                return true;

            return false;
        }

        public bool Equals(TextObject obj)
        {
            if (obj.data == this.data)
                return true;

            return false;
        }

        public static bool operator ==(TextObject a, TextObject b)
        {
            return a.Equals(b);
        }

		public static bool operator !=(TextObject a, TextObject b)
		{
			return !a.Equals(b);
		}

		/// <summary>
		/// Copies the other value only when it differs and reports whether anything changed; on a
		/// struct this mutates only the variable it is called on, not any copy of it.
		/// </summary>
		public bool Update(TextObject check)
        {
            if (check.data != this.data)
            {
                this.data = check.data;
                return true;
            }

            return false;
        }

        public static implicit operator TextObject(string value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(double value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(int value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(IntPtr value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(uint value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(ushort value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(byte value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(bool value)
        {
            return NewTextObject(value);
        }

        public static implicit operator TextObject(Guid value)
        {
            return NewTextObject(value);
        }

        /// <summary>
        /// Array elements are joined with '|'. An empty array stores an empty string, which reads
        /// back as an empty array.
        /// </summary>
        public static implicit operator TextObject(double[] value)
        {
            // Builds the struct directly instead of through NewTextObject, so an empty array
            // stores "" rather than null, and a null array makes String.Join throw
            // ArgumentNullException.
            TextObject objOut = new TextObject();
            objOut.data = String.Join("|", value);

            return objOut;
        }

        /// <summary>
        /// Elements are joined unescaped, so an element containing '|' splits apart on the way
        /// back, e.g. {"a|b"} reads back as {"a", "b"}.
        /// </summary>
        public static implicit operator TextObject(string[] value)
        {
            TextObject objOut = new TextObject();
            objOut.data = String.Join("|", value);

            return objOut;
        }

        public static implicit operator TextObject(int[] value)
        {
            TextObject objOut = new TextObject();
            objOut.data = String.Join("|", value);

            return objOut;
        }

        /// <summary>
        /// Bytes are written as decimal numbers, e.g. {1, 255} becomes "1|255".
        /// </summary>
        public static implicit operator TextObject(byte[] value)
        {
            TextObject objOut = new TextObject();
            objOut.data = String.Join("|", value);

            return objOut;
        }

        /// <summary>
        /// Unset reads as "", never null.
        /// </summary>
        public static implicit operator string(TextObject text)
        {
            if (text.data == null)
                return "";

            return text.data;
        }

        /// <summary>
        /// TryParse leaves 0 on failure, so "abc" and an unset value both give 0 and can't be told
        /// apart.
        /// </summary>
        public static implicit operator double(TextObject text)
        {
            if (text.data == null)
                return 0;

            double retVal = 0;
            double.TryParse(text.data, out retVal);

            return retVal;
        }

        public static implicit operator short(TextObject text)
        {
            if (text.data == null)
                return 0;

            short retVal = 0;
            short.TryParse(text.data, out retVal);

            return retVal;
        }

        public static implicit operator int(TextObject text)
        {
            if (text.data == null)
                return 0;

            int retVal = 0;
            int.TryParse(text.data, out retVal);

            return retVal;
        }

        /// <summary>
        /// Int64.Parse throws FormatException on text that is not a whole number.
        /// </summary>
        public static implicit operator IntPtr(TextObject text)
        {
            if (text.data == null)
                return IntPtr.Zero;

            // The text is the pointer's signed 64-bit value, as IntPtr.ToString writes it.
            return (IntPtr)Int64.Parse(text.data);
        }

        /// <summary>
        /// Uses Parse rather than TryParse, so bad or negative text throws instead of giving 0,
        /// e.g. "-1" throws OverflowException.
        /// </summary>
        public static implicit operator uint(TextObject text)
        {
            if (text.data == null)
                return 0;

            return UInt32.Parse(text.data);
        }

        /// <summary>
        /// Throws for text outside 0 to 255 or not numeric.
        /// </summary>
        public static implicit operator byte(TextObject text)
        {
            if (text.data == null)
                return 0;

            return Byte.Parse(text.data);
        }

        /// <summary>
        /// A case-insensitive prefix test: "True", "TRUE" and "true1" give true, while any other
        /// text, including "1", gives false.
        /// </summary>
        public static implicit operator bool(TextObject text)
        {
            if (text.data == null)
                return false;

            return text.data.ToLower().StartsWith("true");
        }

        /// <summary>
        /// Guid.Parse throws FormatException on malformed text.
        /// </summary>
        public static implicit operator Guid(TextObject text)
        {
            if (text.data == null)
                return Guid.Empty;

            return Guid.Parse(text.data);
        }

        public static implicit operator double[](TextObject text)
        {
            if (text.data == null)
                return null;

            // RemoveEmptyEntries drops empty pieces, so "1||2" gives two elements and "" an empty
            // array; a piece that fails TryParse becomes 0 in its slot.
            string[] parts = text.data.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            int count = parts.Length;
            double[] doubles = new double[count];
            for (int i = 0; i < count; i++)
                double.TryParse(parts[i], out doubles[i]);
            return doubles;
        }

        public static implicit operator string[](TextObject text)
        {
            if (text.data == null)
                return null;

            // Empty pieces are kept here, so "a||b" gives three elements and "" gives a single
            // empty string.
            string[] parts = text.data.Split('|');
            return parts;
        }


        public static implicit operator int[](TextObject text)
        {
            if (text.data == null)
                return null;

            // Unlike the double version, int.Parse throws on any non-numeric piece.
            string[] parts = text.data.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            int count = parts.Length;
            int[] ints = new int[count];
            for (int i = 0; i < count; i++)
                ints[i] = int.Parse(parts[i]);

            return ints;
        }

        public static implicit operator byte[](TextObject text)
        {
            if (text.data == null)
                return null;

            string[] parts = text.data.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            int count = parts.Length;
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = Byte.Parse(parts[i]);

            return bytes;
        }
    }

    /// <summary>
    /// Generated GUIDs are deterministic: the same name and parent give the same result for as long
    /// as the root stays the same.
    /// </summary>
    [Serializable]
    public class Udid
    {
        private static readonly Guid rootUdid = Guid.Empty;
        private static readonly System.Collections.Generic.HashSet<Guid> all_udids = new System.Collections.Generic.HashSet<Guid>();

        /// <summary>
        /// Takes the hex digits of the first Ethernet adapter that is up; with none, the name is
        /// empty. When Generate runs here, rootUdid still holds its initializer value, so the root
        /// is derived against that parent.
        /// </summary>
        static Udid()
        {
            string macAddr = "";
            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
                    nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    macAddr += nic.GetPhysicalAddress().ToString();
                    // Stops at the first match, so only one adapter contributes.
                    break;
                }
            }
            rootUdid = Generate(macAddr, Guid.Empty);
        }

        public static readonly Guid Empty = Guid.Empty;

        public static Guid Generate(string name, Guid parentGuid = default(Guid))
        {
            // Passing Guid.Empty is the same as omitting the argument; both make the result a
            // child of the root.
            if (parentGuid == default(Guid))
                parentGuid = rootUdid;

            byte[] guidBytes = parentGuid.ToByteArray();

            // ASCII encoding turns each non-ASCII character into '?', so names differing only in
            // such characters give the same GUID.
            byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(name);

            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(nameBytes);

                // MD5 gives 16 bytes, so both modulo terms equal i and each parent byte is XORed
                // with the hash byte at the same index.
                for (int i = 0; i < 16; i++)
                {
                    guidBytes[i] = (byte)(guidBytes[i % 16] ^ hash[i % hash.Length]);
                }

                // Keeps the low six bits of byte 9 and sets its top two bits to binary 10, e.g.
                // 0xFF becomes 0xBF.
                guidBytes[9] = (byte)((guidBytes[9] & 0x3F) | 0x80);

                Guid guid = new Guid(guidBytes);

                // Throws if the set already holds this GUID.
                if (all_udids.Contains(guid))
                    throw new Exception("Duplicate GUID generated!");
                else
                    return guid;
            }
        }
    }
}
