/*
 * Holds one added model's settings as data-contract fields, raising change notifications through
 * MvvmLight's ObservableObject when a setter changes a value. Its static helpers build the
 * "@number/" key prefix and read a model number back out of such a prefixed key. LengthUnit and Up
 * store plain integers and map any stored value outside their known range to a default when read.
 */
using System;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
    /// <summary>
    /// A model added to the rig with its own place: offsets along the axes and turns about them, in its own length unit and up axis.
    /// 
    /// A model's parts carry keys with its prefix ('@3/054-3').
    /// </summary>
    [DataContract(Name = "CyreNiaRigModelV1", Namespace = "")]
    public class RigModel : ObservableObject
    {
        /// <summary>A prefixed key starts with this and the model's number</summary>
        public const String KeyStart = "@";
        /// <summary>
        /// The number is required in the contract and has no setter, so it stays fixed once
        /// constructed or read back.
        /// </summary>
        [DataMember(Name = "k", IsRequired = true)]
        private Int32 number;
        [DataMember(Name = "n", IsRequired = false)]
        private String name;
        [DataMember(Name = "f", IsRequired = false)]
        private String file;
        /// <summary>
        /// DataContractSerializer does not run constructors, so a document without "lu" leaves this
        /// field at 0.
        /// </summary>
        [DataMember(Name = "lu", IsRequired = false)]
        private Int32 lengthUnit;
        [DataMember(Name = "up", IsRequired = false)]
        private Int32 up;
        [DataMember(Name = "x", IsRequired = false)]
        private Double x;
        [DataMember(Name = "y", IsRequired = false)]
        private Double y;
        [DataMember(Name = "z", IsRequired = false)]
        private Double z;
        [DataMember(Name = "rx", IsRequired = false)]
        private Double turnX;
        [DataMember(Name = "ry", IsRequired = false)]
        private Double turnY;
        [DataMember(Name = "rz", IsRequired = false)]
        private Double turnZ;

        public RigModel(Int32 number, String file, String name = null)
        {
            this.number = number;
            this.file = file;
            this.name = name;
        }

        /// <summary>The model's own number, its prefix's key</summary>
        public Int32 Number
        {
            get
            {
                return this.number;
            }
        }

        /// <summary>The model's prefix, put before each of its keys</summary>
        public String Prefix
        {
            get
            {
                return RigModel.PrefixOf(this.number);
            }
        }

        /// <summary>A number's prefix</summary>
        public static String PrefixOf(Int32 number)
        {
            // For example, number 3 gives "@3/".
            return KeyStart + number + "/";
        }

        /// <summary>Whether a key carries a model's prefix</summary>
        public static bool IsAddedKey(String key)
        {
            // The first '/' must come after at least one character following '@'. "@3/054-3"
            // passes with '/' at index 2, while "@/x" fails with '/' at index 1.
            return key != null && key.StartsWith(KeyStart, StringComparison.Ordinal) && key.IndexOf('/') > 1;
        }

        /// <summary>A prefixed key's model number -- 0 for an unprefixed key or a missing one</summary>
        public static Int32 NumberOf(String key)
        {
            if (!IsAddedKey(key))
            {
                return 0;
            }

            Int32 number;
            // Parses the text between '@' and the first '/': "@3/054-3" gives 3. "@x/a" passes
            // IsAddedKey but fails to parse and gives 0, and so does "@0/a", so 0 cannot tell
            // these keys from an unprefixed one.
            return Int32.TryParse(key.Substring(1, key.IndexOf('/') - 1), out number) ? number : 0;
        }

        public String Name
        {
            get
            {
                // A null name reads as empty, so ToString never returns null.
                return this.name ?? String.Empty;
            }
            set
            {
                // ObservableObject.Set stores the value and raises a change only when it differs
                // from the current one.
                this.Set(ref this.name, value);
            }
        }

        public String File
        {
            get
            {
                return this.file ?? String.Empty;
            }
            set
            {
                this.Set(ref this.file, value);
            }
        }

        public ModelLengthUnit LengthUnit
        {
            get
            {
                // Stored values 1 to 4 are cast directly. Any other value, including the 0 of a
                // document without "lu", reads as Metres.
                return this.lengthUnit >= 1 && this.lengthUnit <= 4 ? (ModelLengthUnit)this.lengthUnit : ModelLengthUnit.Metres;
            }
            set
            {
                // When nothing was stored (0), even a value that already reads the same is written
                // and announced, so the unit becomes explicit in the document.
                if (value == this.LengthUnit && this.lengthUnit != 0)
                {
                    return;
                }

                this.lengthUnit = (Int32)value;
                this.RaisePropertyChanged("LengthUnit");
            }
        }

        public ModelUp Up
        {
            get
            {
                // Only a stored 1 reads as Z; every other stored value reads as Y.
                return this.up == 1 ? ModelUp.Z : ModelUp.Y;
            }
            set
            {
                // Compares against the value as read, so setting the value that already reads back
                // changes nothing.
                if (value == this.Up)
                {
                    return;
                }

                this.up = (Int32)value;
                this.RaisePropertyChanged("Up");
            }
        }

        public Double X
        {
            get
            {
                return this.x;
            }
            set
            {
                this.Set(ref this.x, value);
            }
        }

        public Double Y
        {
            get
            {
                return this.y;
            }
            set
            {
                this.Set(ref this.y, value);
            }
        }

        public Double Z
        {
            get
            {
                return this.z;
            }
            set
            {
                this.Set(ref this.z, value);
            }
        }

        public Double TurnX
        {
            get
            {
                return this.turnX;
            }
            set
            {
                this.Set(ref this.turnX, value);
            }
        }

        public Double TurnY
        {
            get
            {
                return this.turnY;
            }
            set
            {
                this.Set(ref this.turnY, value);
            }
        }

        public Double TurnZ
        {
            get
            {
                return this.turnZ;
            }
            set
            {
                this.Set(ref this.turnZ, value);
            }
        }

        public override String ToString()
        {
            return this.Name;
        }
    }
}
