using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// This class maintains data for associative variant data.
    /// </summary>
    [Serializable]
    public class CadDocVariantData
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public CadDocVariantData(bool value)
        {
            // The type is set before the value, because FromBool throws when the stored type does
            // not match.
            dataType = EVariantDataType.EBool;
            FromBool(value);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public CadDocVariantData(double value)
        {
            // The type is set first so FromDouble accepts the value.
            dataType = EVariantDataType.EDouble;
            FromDouble(value);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public CadDocVariantData(int value)
        {
            // The type is set first so FromInt accepts the value.
            dataType = EVariantDataType.EInt;
            FromInt(value);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// This method sets its value to the value in the method parameter.
        /// </summary>
        /// <param name="value">Value.</param>
        internal void FromBool(bool value)
        {
            // The data type is fixed at construction, so a setter for any other type always
            // throws.
            if (dataType == EVariantDataType.EBool)
            {
                boolValue = value;
            }
            else
            {
                throw (new Exception("Datatype mismatch"));
            }
        }

        /// <summary>
        /// This method sets its value to the value in the method parameter.
        /// </summary>
        /// <param name="value">Value.</param>
        internal void FromDouble(double value)
        {
            if (dataType == EVariantDataType.EDouble)
            {
                doubleValue = value;
            }
            else
            {
                throw (new Exception("Datatype mismatch"));
            }
        }

        /// <summary>
        /// This method sets its value to the value in the method parameter.
        /// </summary>
        /// <param name="data">Value.</param>
        public void FromString(string data)
        {
            // Parsing follows the stored type. Booleans accept only the exact lowercase "true" or
            // "false", matching what ToString writes, so the two round-trip.
            if (dataType == EVariantDataType.EBool)
            {
                if (data == "true")
                {
                    boolValue = true;
                }
                else if (data == "false")
                {
                    boolValue = false;
                }
                else
                {
                    throw (new Exception("Undefined boolean string"));
                }
            }
            else if (dataType == EVariantDataType.EDouble)
            {
                // Invariant culture keeps "1.5" valid no matter what the machine's decimal
                // separator is; bad text throws FormatException.
                doubleValue = double.Parse(data, CultureInfo.InvariantCulture);
            }
            else if (dataType == EVariantDataType.EString)
            {
                stringValue = data;
            }
            else if (dataType == EVariantDataType.EInt)
            {
                // Values outside the Int32 range throw OverflowException.
                intValue = int.Parse(data, CultureInfo.InvariantCulture);
            }
            else
            {
                // No constructor sets the string or undefined type, so reaching this branch
                // depends on how the instance was made.
                throw (new Exception("Datatype undefined"));
            }
        }

        /// <summary>
        /// This method sets its value to the value in the method parameter.
        /// </summary>
        /// <param name="value">Value.</param>
        internal void FromInt(int value)
        {
            if (dataType == EVariantDataType.EInt)
            {
                intValue = value;
            }
            else
            {
                throw (new Exception("Datatype mismatch"));
            }
        }

        /// <summary>
        /// This method returns the method parameter as a string data type.
        /// </summary>
        public override string ToString()
        {
            // Output uses the same literals and invariant culture that FromString parses, so a
            // saved value reads back unchanged.
            if (dataType == EVariantDataType.EBool)
            {
                if (boolValue)
                {
                    return "true";
                }

                return "false";
            }

            if (dataType == EVariantDataType.EDouble)
            {
                return doubleValue.ToString(CultureInfo.InvariantCulture);
            }

            if (dataType == EVariantDataType.EString)
            {
                return stringValue;
            }

            if (dataType == EVariantDataType.EInt)
            {
                return intValue.ToString(CultureInfo.InvariantCulture);
            }

            // An undefined type cannot be turned into text.
            throw (new Exception("Datatype undefined"));
        }

        /// <summary>
        /// This method returns the method parameter as a bool data type.
        /// </summary>
        public bool ToBool()
        {
            // The getters never convert between types; asking for any type other than the stored
            // one throws.
            if (dataType == EVariantDataType.EBool)
            {
                return boolValue;
            }

            throw (new Exception("Datatype mismatch"));
        }

        /// <summary>
        /// This method returns the method parameter as an double data type.
        /// </summary>
        public double ToDouble()
        {
            if (dataType == EVariantDataType.EDouble)
            {
                return doubleValue;
            }

            throw (new Exception("Datatype mismatch"));
        }

        /// <summary>
        /// This method returns the method parameter as an int data type.
        /// </summary>
        public int ToInt()
        {
            if (dataType == EVariantDataType.EInt)
            {
                return intValue;
            }

            throw (new Exception("Datatype mismatch"));
        }
        #endregion

        #region Members

        // Boolean data
        private bool boolValue;

        // Double data
        private double doubleValue;

        // String data
        private string stringValue;

        // Int data
        private int intValue;

        // Data type index
        private readonly EVariantDataType dataType = EVariantDataType.EUndefined;

        #endregion
    }

    /// <summary>
    /// This class maintains data for associative variant data.
    /// </summary>
    [Serializable]
    public class CadDocVariantDataList
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public CadDocVariantDataList(EVariantDataType datatype, ICadVariant owner)
        {
            dataType = datatype;
            owningEntity = owner;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// This method returns the method parameter as a string data type.
        /// </summary>
        public override string ToString()
        {
            // Builds a comma list with one entry per slot; an empty slot leaves an empty field, so
            // positions are kept. For example, slots true, null, false give "true,,false".
            StringBuilder delimitedString = new StringBuilder();
            for (int iItem = 0; iItem < dataList.Count; iItem++)
            {
                if (dataList[iItem] != null)
                {
                    delimitedString.Append(dataList[iItem].ToString());
                }

                // The separator is always added, and the last one is removed below.
                delimitedString.Append(",");
            }

            // Nothing was added only when the list has no slots.
            if (delimitedString.Length > 0)
            {
                delimitedString.Remove(delimitedString.Length - 1, 1);
            }

            return delimitedString.ToString();
        }

        /// <summary>
        /// This method sets its value to the value in the method parameter.
        /// </summary>
        /// <param name="text">Value.</param>
        public void FromString(string text)
        {
            // Splitting keeps empty fields, so the index still advances past slots with no value
            // and each value goes back to its own slot.
            string[] splits;
            splits = text.Split(new[] { ',' });
            int iItem = 0;
            foreach (string split in splits)
            {
                if (split.Length > 0)
                {
                    // Only boolean and double lists can be read back. A placeholder value is
                    // stored first so the slot exists with the right type, and it is then
                    // overwritten from the text.
                    if (dataType == EVariantDataType.EBool)
                    {
                        AssignItem(iItem, false);
                    }
                    else if (dataType == EVariantDataType.EDouble)
                    {
                        AssignItem(iItem, 0.0);
                    }
                    else
                    {
                        // Int and string lists reach this branch and throw, even though ToString
                        // can write them.
                        throw (new Exception("Unrecognized datatype"));
                    }

                    // A field that is not a valid bool or double throws here, after earlier slots
                    // have already been assigned.
                    dataList[iItem].FromString(split);
                }

                iItem++;
            }
        }

        /// <summary>
        /// This method pads the list as necessary.
        /// </summary>
        /// <param name="capacity">Capacity.</param>
        private void PadAsNecessary(int capacity)
        {
            // Grows the list with nulls until the capacity index is valid; for example, from a
            // count of 2 with capacity 4, three nulls are added, giving a count of 5.
            for (int iItem = dataList.Count; iItem <= capacity; iItem++)
            {
                dataList.Add(null);
            }

            // The owner's variant count is only ever raised, never lowered, so it stays at least
            // as large as this list.
            if (owningEntity.NumberOfVariants < dataList.Count)
            {
                owningEntity.NumberOfVariants = dataList.Count;
            }
        }

        /// <summary>
        /// This method adds the data to the list.
        /// </summary>
        /// <param name="targetSlot">Target slot.</param>
        /// <param name="value">Value.</param>
        private void AssignItem(int targetSlot, bool value)
        {
            // Padding first makes the slot index valid. An existing slot keeps its object, and
            // only its value changes.
            PadAsNecessary(targetSlot);
            if (dataList[targetSlot] == null)
            {
                dataList[targetSlot] = new CadDocVariantData(value);
            }
            else
            {
                dataList[targetSlot].FromBool(value);
            }
        }

        /// <summary>
        /// This method adds the data to the list.
        /// </summary>
        /// <param name="targetSlot">Target slot.</param>
        /// <param name="value">Value.</param>
        public void AssignItem(int targetSlot, double value)
        {
            PadAsNecessary(targetSlot);
            if (dataList[targetSlot] == null)
            {
                dataList[targetSlot] = new CadDocVariantData(value);
            }
            else
            {
                dataList[targetSlot].FromDouble(value);
            }
        }

        /// <summary>
        /// This method adds the data to the list.
        /// </summary>
        /// <param name="targetSlot">Target slot.</param>
        /// <param name="value">Value.</param>
        public void AssignItem(int targetSlot, int value)
        {
            PadAsNecessary(targetSlot);
            if (dataList[targetSlot] == null)
            {
                dataList[targetSlot] = new CadDocVariantData(value);
            }
            else
            {
                dataList[targetSlot].FromInt(value);
            }
        }

        /// <summary>
        /// This traverses the variant tree for the most recent data
        /// preceding the targetSlot.
        /// </summary>
        /// <param name="targetSlot">Target slot.</param>
        public CadDocVariantData GetFreshestData(int targetSlot)
        {
            // Reading also pads the list, which can raise the owner's variant count.
            int iItem = targetSlot;
            PadAsNecessary(iItem);
            // Walks down to the nearest earlier slot that has data. For example, with data only in
            // slot 1, target 3 returns slot 1. If slot 0 is empty too, the result is null.
            while ((dataList[iItem] == null) && (iItem > 0))
            {
                iItem--;
            }

            return dataList[iItem];
        }

        #endregion

        #region Members

        // List of variant data
        private readonly List<CadDocVariantData> dataList = new List<CadDocVariantData>();

        // Data type index
        private readonly EVariantDataType dataType = EVariantDataType.EUndefined;

        // Owner
        private readonly ICadVariant owningEntity;

        #endregion
    }
}
