/*
 * Holds one serializable record: IDs, type, name, value, error and a parameter list. It also gives
 * equality by value and parameters. Copy merges another model's parameters into this one, while
 * the copy constructor takes a fresh copy of them. The hash depends only on Udid.
 */
using System;
using System.Linq;
using System.Threading;


namespace BelmeVo
{
    [Serializable]
    public class Model
    {
        /// <summary>
        /// UpToDate is excluded from serialization, so it is false after deserializing.
        /// </summary>
        [NonSerialized]
        public bool UpToDate = false;

        public Guid Udid = Guid.Empty;
        public Guid Parent = Guid.Empty;
        public ModelType Type = ModelType.Invalid;
        public string Name;
        public TextObject Value = TextObject.Empty;
        public ErrorCode Error;
        public ParameterList Parameter;

        internal Model()
        {
            this.Parameter = new ParameterList();
        }

        internal Model(Model m)
        {
            // With a null source, the field initializers still apply, but Parameter stays null.
            if (m == null) return;
            
            // These full fences keep the field copies from being reordered across them.
            Thread.MemoryBarrier();
            this.Error = m.Error;
            this.Name = m.Name;
            this.Parameter = new ParameterList(m.Parameter);
            this.Parent = m.Parent;
            this.Type = m.Type;
            this.Udid = m.Udid;
            this.Value = m.Value;
            Thread.MemoryBarrier();
        }

        public void Copy(Model m)
        {
            Thread.MemoryBarrier();
            this.Error = m.Error;
            this.Name = m.Name;

            this.Parent = m.Parent;
            this.Type = m.Type;
            this.Udid = m.Udid;
            this.Value = m.Value;
            // Keys from m overwrite matching keys here. Keys found only in this model are kept.
            foreach (var kv in m.Parameter.ToList())
            {
                this.Parameter[kv.Key] = kv.Value;
            }
            Thread.MemoryBarrier();
        }

        public override bool Equals(object obj)
        {
            Model other = obj as Model;

            if (other == null) return false;

            if (this.Value != other.Value) return false;

            if ((other.Parameter == null) && (this.Parameter != null)) return false;
            if ((other.Parameter != null) && (this.Parameter == null)) return false;
            if ((other.Parameter != null) && (this.Parameter != null))
            {
                // Every key of other must exist here with an equal value. Extra keys in this model
                // do not make it unequal. Udid, Name, Type, Error and Parent are not compared.
                foreach (var kv in other.Parameter.ToList())
                {
                    if (!this.Parameter.ContainsKey(kv.Key)) return false;
                    if (this.Parameter[kv.Key] != kv.Value) return false;
                }
            }
            return true;
        }

        public bool Equals(Model obj)
        {
            if (this.Value != obj.Value) return false;

            if ((obj.Parameter == null) && (this.Parameter != null)) return false;
            if ((obj.Parameter != null) && (this.Parameter == null)) return false;
            if ((obj.Parameter != null) && (this.Parameter != null))
            {
                foreach (var kv in obj.Parameter.ToList())
                {
                    if (!this.Parameter.ContainsKey(kv.Key)) return false;
                    if (this.Parameter[kv.Key] != kv.Value) return false;
                }
            }
            return true;
        }

        public static bool operator ==(Model a, Model b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            // The Equals(Model) overload is reached only when both sides are non-null.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(Model a, Model b)
        {
            return !(a == b);
        }

        public DateTime Counter { get; set; }

        public override int GetHashCode()
        {
            return Udid.GetHashCode();
        }
    }
}
