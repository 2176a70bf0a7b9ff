/*
 * Holds one typed value, a bool, double, int or string, whose type is fixed when the object is
 * built and cannot change afterwards. Each typed setter and getter checks that type and throws on
 * a mismatch. FromString and ToString give a text form that does not depend on the current
 * culture.
 */
using System;
using System.Globalization;
using Selmevex.Core.Component.Cad.Interfaces.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocVariantData : object
    {
        #region "Constructor Methods"

        /// <summary>
        /// Each constructor fixes the type first, so the typed setter it calls passes the type
        /// check.
        /// </summary>
        public CadDocVariantData(bool value)
        {
            this.dataType = EVariantDataType.EBool;
            this.FromBool(value);
        }

        public CadDocVariantData(double value)
        {
            this.dataType = EVariantDataType.EDouble;
            this.FromDouble(value);
        }

        public CadDocVariantData(int value)
        {
            this.dataType = EVariantDataType.EInt;
            this.FromInt(value);
        }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// Lets the owning list overwrite a value in place; it throws if this object does not hold
        /// a bool.
        /// </summary>
        internal void FromBool(bool value)
        {
            if (this.dataType == EVariantDataType.EBool)
                this.boolValue = value;
            else
                throw new Exception("Datatype mismatch");
        }

        internal void FromDouble(double value)
        {
            if (this.dataType == EVariantDataType.EDouble)
                this.doubleValue = value;
            else
                throw new Exception("Datatype mismatch");
        }

        /// <summary>
        /// Parses according to the fixed type. Bool text must be exactly "true" or "false", so
        /// "True" throws. Doubles and ints use the invariant culture, so "1.5" parses the same
        /// everywhere and "1,5" does not give 1.5.
        /// </summary>
        public void FromString(string data)
        {
            if (this.dataType == EVariantDataType.EBool)
            {
                if (data == "true")
                    this.boolValue = true;
                else if (data == "false")
                    this.boolValue = false;
                else
                    throw new Exception("Undefined boolean string");
            }
            else if (this.dataType == EVariantDataType.EDouble)
            {
                this.doubleValue = Double.Parse(data, CultureInfo.InvariantCulture);
            }
            else if (this.dataType == EVariantDataType.EString)
            {
                this.stringValue = data;
            }
            else if (this.dataType == EVariantDataType.EInt)
            {
                this.intValue = int.Parse(data, CultureInfo.InvariantCulture);
            }
            else throw new Exception("Datatype undefined");
        }

        internal void FromInt(int value)
        {
            if (this.dataType == EVariantDataType.EInt)
                this.intValue = value;
            else
                throw new Exception("Datatype mismatch");
        }

        /// <summary>
        /// Mirrors FromString: bools give lowercase words and numbers use the invariant culture, so
        /// the output can be parsed back into a value of the same type.
        /// </summary>
        public override string ToString()
        {
            string returnval = "";

            if (this.dataType == EVariantDataType.EBool)
            {
                if (this.boolValue == true)
                    returnval = "true";
                else
                    returnval = "false";
            }
            else if (this.dataType == EVariantDataType.EDouble)
            {
                returnval = this.doubleValue.ToString(CultureInfo.InvariantCulture);
            }
            else if (this.dataType == EVariantDataType.EString)
            {
                returnval = this.stringValue;
            }
            else if (this.dataType == EVariantDataType.EInt)
            {
                returnval = this.intValue.ToString(CultureInfo.InvariantCulture);
            }
            else throw new Exception("Datatype undefined");

            return returnval;
        }

        /// <summary>
        /// The getters never convert between types: ToBool on an int value throws rather than
        /// giving a bool.
        /// </summary>
        public bool ToBool()
        {
            if (this.dataType == EVariantDataType.EBool)
            {
                return this.boolValue;
            }
            else
                throw new Exception("Datatype mismatch");
        }

        public double ToDouble()
        {
            if (this.dataType == EVariantDataType.EDouble)
            {
                return this.doubleValue;
            }
            else
                throw new Exception("Datatype mismatch");
        }

        public int ToInt()
        {
            if (this.dataType == EVariantDataType.EInt)
            {
                return this.intValue;
            }
            else
                throw new Exception("Datatype mismatch");
        }

        #endregion

        #region "Private Members"

        private bool boolValue = false;
        private double doubleValue = 0.0;
        private string stringValue = "";
        private int intValue = 0;
        /// <summary>
        /// Readonly, so the type set in the constructor stays for the object's lifetime.
        /// </summary>
        private readonly EVariantDataType dataType = EVariantDataType.EUndefined;

        #endregion
    }
}
