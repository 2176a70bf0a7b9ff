/*
 * Keeps one value per variant slot as a list of CadDocVariantData that can have gaps. It reads and
 * writes a comma-separated text form and raises the owner's NumberOfVariants as the list grows.
 * GetFreshestData answers a slot from the nearest earlier value that is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selmevex.Core.Component.Cad.Interfaces.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocVariantDataList : object
    {
        #region "Constructor Methods"

        public CadDocVariantDataList(EVariantDataType datatype, ICadVariant owner)
        {
            this.dataType = datatype;
            this.owningEntity = owner;
        }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// Null slots print as empty fields, and a comma follows every slot before the last one is
        /// removed. Example: [1.5, null, 2] gives "1.5,,2".
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();

            for (int i = 0; i < this.dataList.Count; i++)
            {
                if (this.dataList[i] != null)
                    stringBuilder.Append(this.dataList[i]);

                stringBuilder.Append(",");
            }
            if (stringBuilder.Length > 0)
            {
                // Remove the last comma
                stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Empty fields are skipped but still advance the slot index, so "1.5,,2" sets slots 0 and
        /// 2 and leaves slot 1 untouched. Only bool and double lists can be parsed; any other type
        /// throws on its first non-empty field.
        /// </summary>
        public void FromString(string text)
        {
            string[] strings = text.Split(',');
            int element = 0;
            foreach (string s in strings)
            {
                if (s.Length > 0)
                {
                    if (this.dataType == EVariantDataType.EBool)
                        this.AssignItem(element, false);
                    else if (this.dataType == EVariantDataType.EDouble)
                        this.AssignItem(element, 0.0);
                    else
                        throw new Exception("Unrecognized datatype");

                    // The item is first made to exist with a typed default, then parsed in place,
                    // so its type matches the list's type.
                    this.dataList[element].FromString(s);
                }
                element++;
            }
        }

        /// <summary>
        /// Ensures index capacity exists, filling with nulls. Example: Count 2 and capacity 4 adds
        /// three nulls, making Count 5, and NumberOfVariants rises to at least 5.
        /// </summary>
        private void PadAsNecessary(int capacity)
        {
            for (int i = this.dataList.Count; i <= capacity; i++)
                this.dataList.Add(null);

            if (this.owningEntity.NumberOfVariants < this.dataList.Count)
                this.owningEntity.NumberOfVariants = this.dataList.Count;
        }

        private void AssignItem(int targetSlot, bool value)
        {
            PadAsNecessary(targetSlot);

            if (this.dataList[targetSlot] == null)
                this.dataList[targetSlot] = new CadDocVariantData(value);
            else
                this.dataList[targetSlot].FromBool(value);
        }

        public void AssignItem(int targetSlot, double value)
        {
            PadAsNecessary(targetSlot);

            if (this.dataList[targetSlot] == null)
                this.dataList[targetSlot] = new CadDocVariantData(value);
            else
                this.dataList[targetSlot].FromDouble(value);
        }

        public void AssignItem(int targetSlot, int value)
        {
            PadAsNecessary(targetSlot);

            if (this.dataList[targetSlot] == null)
                this.dataList[targetSlot] = new CadDocVariantData(value);
            else
                this.dataList[targetSlot].FromInt(value);
        }

        /// <summary>
        /// Pads up to targetSlot, then walks back to the nearest non-null value. Example: with [a,
        /// null, null] and slot 2, the result is a. If slot 0 is null too, the result is null.
        /// </summary>
        public CadDocVariantData GetFreshestData(int targetSlot)
        {
            int curIdx = targetSlot;
            PadAsNecessary(curIdx);

            while (this.dataList[curIdx] == null && curIdx > 0)
                curIdx--;

            return this.dataList[curIdx];
        }

        #endregion

        #region "Private Members"

        private readonly List<CadDocVariantData> dataList = new List<CadDocVariantData>();
        private readonly EVariantDataType dataType = EVariantDataType.EUndefined;
        private readonly ICadVariant owningEntity = null;

        #endregion
    }
}
