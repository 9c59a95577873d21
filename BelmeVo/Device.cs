/*
 * Keeps one shared registry of bridge, node and device objects keyed by Udid, and saves each one
 * through Settings as an Ascii85-encoded, serialized one-element Model array. GetBridge,
 * CreateNode and CreateDevice derive a Udid from the name, variant and parent, and return the
 * registered instance if there is one. Otherwise they construct a Device, whose constructor
 * reloads any saved data and registers itself. A newly made instance is flagged IsNew so the
 * AddCallback helpers can announce it once, and Reset raises the flag again. Most typed properties
 * are views over string keys in Parameter, and Remove and Clear take devices out of the registry
 * and mark them Removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BelmeVo.NetSerializer;

namespace BelmeVo
{
    [Serializable]
    public class Device : Model
    {
        /// <summary>
        /// Maps each Udid created through the factory methods to the simple assembly name of the
        /// calling method's declaring type, taken from the second comma-separated field of its
        /// assembly-qualified name.
        /// </summary>
        public static ConcurrentDictionary<Guid, String> KnownCreators = new ConcurrentDictionary<Guid, String>();
        /// <summary>
        /// Every constructed Device registers itself here, and a second construction with the same
        /// Udid replaces the earlier entry.
        /// </summary>
        private static ConcurrentDictionary<Guid, Device> knownDevices = new ConcurrentDictionary<Guid, Device>();

        private bool _removed = false;

        public static void Remove(Device d)
        {
            if (knownDevices.ContainsKey(d.Udid))
            {
                // The out argument gives the instance that was stored, so the removed flag below
                // is set on the registered object; if another thread removed it first, on d.
                Device stored;
                // Loops until this thread's removal succeeds or the key is gone; a failed
                // TryRemove with the key still present retries after 100 ms.
                while (!knownDevices.TryRemove(d.Udid, out stored) && knownDevices.ContainsKey(d.Udid))
                {
                    Thread.Sleep(100);
                }
                d = stored ?? d;
            }

            // AddCallback checks this flag, so code still holding a reference can tell the device
            // was dropped from the registry.
            d._removed = true;
        }

        /// <summary>
        /// Private, so instances come only from the factory methods. Settings.Get stores the empty
        /// default when the value is missing, so a first lookup leaves an empty entry under Devices
        /// behind.
        /// </summary>
        private Device(Guid udid)
        {
            Udid = udid;

            string path = "Devices\\" + udid.ToString();
            string data = Settings.Get(path, "");

            if (data != "")
            {
                try
                {
                    Ascii85 converter = new Ascii85
                    {
                        EnforceMarks = true
                    };

                    byte[] b = converter.Decode(data);

                    using (MemoryStream stream = new MemoryStream(b))
                    {
                        // Save always writes a one-element array; any other length is ignored and
                        // the device keeps its fields unset.
                        Model[] i = (Model[])Serializer.Deserialize(stream);

                        if (i.Length == 1)
                        {
                            Copy(i[0]);
                            // The saved Value is dropped and only the other copied fields are
                            // kept. HasData tells AddCallback callbacks that saved settings were
                            // found.
                            Value.Clear();
                            HasData = true;
                        }
                    }
                }
                catch
                {
                    // Any decode or deserialization failure deletes the saved entry, so the next
                    // construction starts blank instead of failing again.
                    Settings.Unset(path);
                }
            }

            // Registration happens whether or not data was loaded.
            knownDevices[udid] = this;
        }

        public bool Removed
        {
            get
            {
                return _removed;
            }
        }

        private bool isNew = false;

        public bool IsNew
        {
            get
            {
                return isNew;
            }
        }

        public void NotNew()
        {
            isNew = false;
        }

        /// <summary>
        /// True only when the constructor restored a saved one-element array.
        /// </summary>
        public bool HasData = false;

        public FanMode Mode
        {
            get
            {
                // Only a Device-class model of type Fan or Pump has a mode; others read Invalid
                // even if a Mode parameter is stored, while the setter stores unconditionally.
                if (Class == DeviceClass.Device &&
                    (Type == DeviceType.Fan || Type == DeviceType.Pump))
                {
                    if (Parameter.ContainsKey("Mode"))
                    {
                        return (FanMode)(int)Parameter["Mode"];
                    }
                }
                return FanMode.Invalid;
            }
            set
            {
                Parameter["Mode"] = (int)value;
            }
        }

        public string Version
        {
            get
            {
                if (Parameter.ContainsKey("Version"))
                {
                    return (string)Parameter["Version"];
                }
                return "";
            }
            set
            {
                Parameter["Version"] = value;
            }
        }


        public string Description { get; set; }

        public DeviceGroup Group
        {
            get
            {
                // Devices keep their group under Group and every other class under SubDeviceType,
                // so the key depends on base.Type. The value is stored as the enum name and parsed
                // back by name.
                if (base.Type == ModelType.Device)
                {
                    if (Parameter.ContainsKey("Group"))
                    {
                        return (DeviceGroup)Enum.Parse(typeof(DeviceGroup), (string)Parameter["Group"]);
                    }
                }
                else
                {
                    if (Parameter.ContainsKey("SubDeviceType"))
                    {
                        return (DeviceGroup)Enum.Parse(typeof(DeviceGroup), (string)Parameter["SubDeviceType"]);
                    }
                }
                return DeviceGroup.None;
            }
            set
            {
                if (base.Type == ModelType.Device)
                {
                    Parameter["Group"] = value.ToString();
                }
                else
                {
                    Parameter["SubDeviceType"] = value.ToString();
                }
            }
        }

        public Guid Controller
        {
            get
            {
                // Only Device-class models carry a controller: the setter ignores others, and the
                // getter returns Guid.Empty for them or when unset.
                if (base.Type == ModelType.Device)
                {
                    if (Parameter.ContainsKey("Controller"))
                    {
                        return Guid.Parse((string)Parameter["Controller"]);
                    }
                }
                return Guid.Empty;
            }

            set
            {
                if (base.Type == ModelType.Device)
                {
                    Parameter["Controller"] = value.ToString();
                }
            }
        }

        /// <summary>
        /// Class and base.Type are converted by numeric value, so DeviceClass and ModelType members
        /// must keep matching numbers for Class == DeviceClass.Device to agree with base.Type ==
        /// ModelType.Device.
        /// </summary>
        public DeviceClass Class
        {
            get
            {
                return (DeviceClass)base.Type;
            }

            set
            {
                base.Type = (ModelType)value;
            }
        }

        /// <summary>
        /// Hides Model.Type, so inside this class an unqualified Type means this DeviceType. That
        /// is why base.Type or a cast to Model is used to reach the model class.
        /// </summary>
        public DeviceType Type
        {
            get
            {
                if (base.Type == ModelType.Device && Parameter.ContainsKey("DeviceType"))
                {
                    return (DeviceType)(int)Parameter["DeviceType"];
                }

                return DeviceType.None;
            }

            set
            {
                Parameter["DeviceType"] = (int)value;
            }
        }

        public static Device FromModel(Model m)
        {
            return FromUdid(m.Udid);
        }

        public static Device FromUdid(Guid u)
        {
            // Guid.Empty and unregistered ids both give null; nothing is constructed here.
            if (u == Guid.Empty)
            {
                return null;
            }

            Device d;
            knownDevices.TryGetValue(u, out d);
            return d;
        }

        public static List<Device> Select(Func<Device, bool> condition)
        {
            // The result is a new list, so later registry changes don't alter it.
            return knownDevices.Values.Where(condition).ToList();
        }

        public void Save()
        {
            // The save runs on a background task that the caller does not wait for. The object is
            // serialized in whatever state it has when the task runs.
            new Task(() =>
            {
                string path = "Devices\\" + Udid.ToString();

                using (MemoryStream stream = new MemoryStream())
                {
                    Ascii85 converter = new Ascii85
                    {
                        EnforceMarks = true
                    };

                    // A one-element array matches what the constructor expects when reloading.
                    Model[] i = new Model[1] { this };
                    Serializer.Serialize(stream, i);

                    string data = converter.Encode(stream.ToArray());
                    Settings.Set(path, data);
                }
            }).Start();
        }

        public void CopyFrom(Device other)
        {
            Description = other.Description;
            Group = other.Group;
            Class = other.Class;
            Name = other.Name;
            Parent = other.Parent;
            Type = other.Type;
            // Udid is copied too, so this object takes on the other device's identity, but the
            // registry entry is not changed.
            Udid = other.Udid;
            Value = other.Value;
            Version = other.Version;

            // Group, Type and Version above wrote into the old Parameter list, which is replaced
            // here. The new list ends with exactly the other device's entries.
            Parameter = new ParameterList();
            foreach (KeyValuePair<string, TextObject> d in other.Parameter.ToList())
            {
                Parameter[d.Key] = d.Value;
            }
        }


        public static Device GetBridge(string name, string variant)
        {
            // Frame 1 is the method that called GetBridge, and its assembly is recorded as the
            // creator of a new bridge.
            StackFrame frame = new StackFrame(1);
            // The seed puts the variant on both sides of the name, e.g. name Hub and variant 0
            // give 0Hub0. With an empty parent, equal seeds share one bridge.
            Guid u = BelmeVo.Udid.Generate(
                String.Format("{0}{1}{2}", variant, name, variant),
                BelmeVo.Udid.Empty);
            Device d = FromUdid(u);
            if (d != null)
            {
                // An existing bridge is reported as not new so AddCallback does not announce it
                // again.
                d.isNew = false;
            }
            else
            {
                string exe = frame.GetMethod().DeclaringType.AssemblyQualifiedName.Split(new char[] { ',' })[1].Trim();
                KnownCreators[u] = exe;

                d = new Device(u);
                // An Invalid type after construction means nothing was restored from Settings, so
                // only then are defaults filled in; a restored bridge keeps its saved name.
                if (((Model)d).Type == ModelType.Invalid)
                {
                    d.Name = name;
                    d.Parent = BelmeVo.Udid.Empty;
                    d.Class = DeviceClass.Bridge;
                }
                d.isNew = true;
            }
            return d;
        }

        public static bool BridgeExists(string path)
        {
            foreach (Device d in knownDevices.Values.ToList())
            {
                // ContainsKey comes first because reading a missing key through the indexer would
                // add an empty Path entry to every device scanned.
                if (d.Parameter.ContainsKey("Path") && d.Parameter["Path"] == path)
                {
                    return true;
                }
            }
            return false;
        }

        public static Device GetBridge(string name, int variant)
        {
            return GetBridge(name, variant.ToString());
        }

        public static Device GetBridge(string name)
        {
            return GetBridge(name, 0);
        }

        public Device CreateNode(string name, int variant, DeviceGroup group)
        {
            StackFrame frame = new StackFrame(1);
            Guid u;

            switch (group)
            {
                // PSU and Robbins nodes all share one Udid from a fixed seed with an empty parent,
                // so at most one such node exists across all bridges, whatever the name or
                // variant.
                case DeviceGroup.PSU:
                case DeviceGroup.Robbins:
                    u = BelmeVo.Udid.Generate("PSU", Guid.Empty);
                    break;

                default:
                    // Other nodes are seeded under this bridge's Udid, so the same name and
                    // variant under two bridges give two distinct nodes.
                    u = BelmeVo.Udid.Generate(
                        String.Format("{0}{1}{2}", variant, name, variant),
                        Udid);
                    break;
            }

            Device d = FromUdid(u);
            if (d != null)
            {
                d.isNew = false;
            }
            else
            {
                string exe = frame.GetMethod().DeclaringType.AssemblyQualifiedName.Split(new char[] { ',' })[1].Trim();
                KnownCreators[u] = exe;

                d = new Device(u);
                if (((Model)d).Type == ModelType.Invalid)
                {
                    d.Name = name;
                    d.Parent = Udid;
                    d.Class = DeviceClass.Node;
                    d.Group = group;
                }
                d.isNew = true;
            }
            return d;
        }

        public Device CreateDevice(string name, int variant, DeviceType type, ParameterList param = null)
        {
            StackFrame frame = new StackFrame(1);
            Guid u = BelmeVo.Udid.Generate(
                String.Format("{0}{1}{2}", variant, name, variant),
                Udid);
            Device d = FromUdid(u);
            if (d != null)
            {
                d.isNew = false;
            }
            else
            {
                string exe = frame.GetMethod().DeclaringType.AssemblyQualifiedName.Split(new char[] { ',' })[1].Trim();
                KnownCreators[u] = exe;

                // A temperature device whose Channel parameter is above 4 gets null before it is
                // constructed or registered, e.g. Channel 5 gives null and Channel 4 passes.
                if (type == DeviceType.Temp)
                {
                    if (param != null && param.ContainsKey("Channel"))
                    {
                        if ((int)param["Channel"] > 4)
                        {
                            return null;
                        }
                    }
                }

                d = new Device(u);
                if (((Model)d).Type == ModelType.Invalid)
                {
                    d.Name = name;
                    d.Parent = Udid;
                    d.Class = DeviceClass.Device;
                    // The device takes this node's group, not one passed in.
                    d.Group = Group;
                    d.Type = type;

                    // Parameters from param go only to a device with nothing restored; a restored
                    // device keeps its saved parameters.
                    if (param != null)
                    {
                        foreach (KeyValuePair<string, TextObject> p in param)
                        {
                            d.Parameter[p.Key] = p.Value;
                        }
                    }
                }

                // Every newly constructed device outside a PSU node starts as DeviceNotPresent,
                // restored or not, while existing ones returned above keep their error.
                if (Group != DeviceGroup.PSU)
                {
                    d.Error = ErrorCode.DeviceNotPresent;
                }

                d.isNew = true;
            }

            return d;
        }

        public bool UpdateValue(TextObject newValue)
        {
            return Value.Update(newValue);
        }

        public void Reset()
        {
            Error = ErrorCode.None;
            // Raising IsNew again makes the next AddCallback call run its callback and raise the
            // New event once more.
            isNew = true;
        }

        public static bool operator ==(Device a, Device b)
        {
            // Checks reference equality first, then nulls, then Equals, which defers to
            // Model.Equals.
            if (ReferenceEquals(a, b)) { return true; }

            if (a is null || b is null) { return false; }

            return a.Equals(b);
        }

        public static bool operator !=(Device a, Device b)
        {
            return !(a == b);
        }

        public override bool Equals(Object obj)
        {
            if (obj is null) { return false; }

            Device d = obj as Device;
            if (d is null) { return false; }

            return base.Equals(d);
        }

        public bool Equals(Device dev)
        {
            if (dev is null) { return false; }
            return base.Equals(dev);
        }

        public override int GetHashCode()
        {
            // Combines the fields with the 17/23 scheme, with overflow wrapping in unchecked
            // arithmetic. Type here is the DeviceType. UpToDate, Value, Error and Counter change
            // over time, so a device's hash moves with its state and must not change while it is a
            // key in a hashed collection.
            int hash = 17;
            hash = hash * 23 + UpToDate.GetHashCode();
            hash = hash * 23 + Udid.GetHashCode();
            hash = hash * 23 + Parent.GetHashCode();
            hash = hash * 23 + Type.GetHashCode();
            hash = hash * 23 + (Name != null ? Name.GetHashCode() : 0);
            hash = hash * 23 + Value.GetHashCode();
            hash = hash * 23 + Error.GetHashCode();
            hash = hash * 23 + (Parameter != null ? Parameter.GetHashCode() : 0);
            hash = hash * 23 + Counter.GetHashCode();

            return hash;
        }

        public static void Clear()
        {
            // Every device is first marked Removed through Remove, then both maps are emptied
            // outright.
            foreach (Device d in knownDevices.Values.ToList())
            {
                Remove(d);
            }
            knownDevices.Clear();
            KnownCreators.Clear();
        }
    }
}
