using System;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// A store of resources, one amount per resource type: a player's stock, the load of a
    /// harvester, the content of an asteroid. A null array or store stands for an empty one.
    /// </summary>
    public class Warehouse
    {
        public const int resourceTypeCount = 2;

        protected Fixed[] amounts = new Fixed[resourceTypeCount];

        public Warehouse()
        {
        }

        public Warehouse(Fixed[] amounts)
        {
            if (amounts != null)
            {
                Array.Copy(amounts, this.amounts, amounts.Length);
            }
        }

        public Warehouse(Warehouse copy)
        {
            if (copy != null)
            {
                Array.Copy(copy.amounts, amounts, resourceTypeCount);
            }
        }

        public bool hasEnoughResources(Fixed[] amounts)
        {
            if (amounts == null)
            {
                return true;
            }
            for (int i = 0; i < amounts.Length; i++)
            {
                if (this.amounts[i] < amounts[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the amounts to target, all or nothing; a null target destroys them, which pays a
        /// cost.
        /// </summary>
        public bool transferResources(Warehouse target, Fixed[] amounts)
        {
            if (!hasEnoughResources(amounts))
            {
                return false;
            }
            if (amounts == null)
            {
                return true;
            }
            for (int i = 0; i < amounts.Length; i++)
            {
                this.amounts[i] -= amounts[i];
                if (target != null)
                {
                    target.amounts[i] += amounts[i];
                }
            }
            return true;
        }

        /// <summary>
        /// Moves everything to target; a null target discards it.
        /// </summary>
        public void transferAll(Warehouse target)
        {
            transferResources(target, (Fixed[])amounts.Clone());
        }

        /// <summary>
        /// Moves amount in all, split over the types in proportion to what this holds. Moves
        /// nothing and returns false when less than amount is left.
        /// </summary>
        public bool transferResourcesBallanced(Warehouse target, Fixed amount)
        {
            Fixed sum = getSumResources();
            if (sum < amount || sum == Fixed.ZERO)
            {
                return false;
            }
            Fixed[] parts = new Fixed[resourceTypeCount];
            for (int i = 0; i < resourceTypeCount; i++)
            {
                parts[i] = amounts[i] * amount / sum;
            }
            return transferResources(target, parts);
        }

        public Fixed getSumResources()
        {
            Fixed sum = Fixed.ZERO;
            foreach (Fixed f in amounts)
            {
                sum += f;
            }
            return sum;
        }

        public bool empty()
        {
            return getSumResources() == Fixed.ZERO;
        }

        public override string ToString()
        {
            string[] parts = new string[resourceTypeCount];
            for (int i = 0; i < resourceTypeCount; i++)
            {
                parts[i] = ((double)amounts[i]).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }
            return "[" + String.Join(", ", parts) + "]";
        }
    }
}
