/*
 * Defines the unit tree node that links a trainable unit type to its child nodes, its parent, the
 * research it requires and the research that blocks it, how it can be created and its properties.
 * Node identity is the runtime type of `unit`: `Equals`, `GetHashCode` and `hasThisTrainable` all
 * compare that type, so two distinct node objects holding the same unit class count as equal in
 * lists and dictionaries. `containsItself` walks the child graph to detect a node type that
 * reappears below itself. `ToString` renders a one-line summary of creation modes, prerequisites,
 * blockers and properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sytavia.CSpaceEngine;

namespace CSpaceEngine
{
    /// <summary>
    /// Exception carrying only a message.
    /// </summary>
    public class BadTrainableTypeException : Exception
    {
        public BadTrainableTypeException(string str)
            : base(str)
        {
        }
    }

    /// <summary>
    /// Project: Free RTS	
    /// File: UnitTreeNode.cs
    /// Purpose: One node of the unit tree.
    /// </summary>

    public class UnitTreeNode : ICloneable
    {
        /// <summary>
        /// Nodes created from this one; `findIt` walks these recursively.
        /// </summary>
        public readonly List<UnitTreeNode> childNodes = new List<UnitTreeNode>();

        public readonly List<Research> prerequisitments = new List<Research>();

        /// <summary>
        /// Research items listed by `ToString` under the blocking label.
        /// </summary>
        public readonly List<Research> deprecatedBy = new List<Research>();

        public UnitTreeNode parent;

        public Sytavia.CSpaceEngine.ITrainable unit;

        public CreationInfo wayOfCreation;

        public UnitProperty properties;

        /// <summary>
        /// When true, `ToString` prefixes the line with a plus sign.
        /// </summary>
        public bool hasSomeUnitsOfThisType;

        internal bool marked;

        internal object tag;

        internal UnitTreeNode searchParent;

        public UnitTreeNode()
        {

        }

        /// <summary>
        /// Copies every field, but the three lists are the same instances as in `utn`, so adding a
        /// child or prerequisite through either node changes both.
        /// </summary>
        public UnitTreeNode(UnitTreeNode utn)
        {
            childNodes = utn.childNodes;
            deprecatedBy = utn.deprecatedBy;
            hasSomeUnitsOfThisType = utn.hasSomeUnitsOfThisType;
            marked = utn.marked;
            parent = utn.parent;
            prerequisitments = utn.prerequisitments;
            properties = utn.properties;
            searchParent = utn.searchParent;
            tag = utn.tag;
            unit = utn.unit;
            wayOfCreation = utn.wayOfCreation;
        }

        /// <summary>
        /// Ez alapján találjuk meg a nodeokat szóval mindegyik ITrainable
        /// hogy konkrét playernek mit engedélyezünk azt a wayaOfCreation vezérli.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // Equality ignores everything except the unit's runtime class, so nodes with different
            // creation modes or prerequisites still compare equal.
            UnitTreeNode utn = (UnitTreeNode)obj;
            return unit.GetType() == utn.unit.GetType();
        }

        public override int GetHashCode()
        {
            // Hashes the same runtime type that `Equals` compares, which keeps the two consistent
            // for dictionary keys such as `checkedUTNs`.
            return unit.GetType().GetHashCode();
        }

        internal bool hasThisTrainable(ITrainable i)
        {
            return unit.GetType() == i.GetType();
        }

        /// <summary>
        /// Ez a függvény végignézi, hogy nem örökli egyik gyereke
        /// mindezt erről az utn-ről,
        /// mintegy stack overflow checkként.
        /// </summary>
        /// <returns></returns>
        internal bool containsItself()
        {
            // Visited set for the walk; because keys use the type-based `Equals`, any node whose
            // unit type was already seen is treated as visited.
            Dictionary<UnitTreeNode, bool> checkedUTNs = new Dictionary<UnitTreeNode, bool>();

            return findIt(this, this, checkedUTNs);
        }

        /// <summary>
        /// Ez a belső rekurzív függvény keresi a tartalmazottat.
        /// </summary>
        /// <param name="currentNode"></param>
        /// <param name="what"></param>
        /// <returns></returns>
        private bool findIt(UnitTreeNode currentNode,
            UnitTreeNode what,
            Dictionary<UnitTreeNode, bool> checkedUTNs
            )
        {
            // Marking before descending stops the recursion from looping when the child graph has
            // cycles.
            checkedUTNs[currentNode] = true;

            // ha az unitok leszármazottai közt található ilyen akkor szar.
            foreach (UnitTreeNode u in currentNode.childNodes)
            {
                // Checks all direct children first, so a match one level down returns before any
                // deeper recursion starts.
                if (u.unit.GetType() == what.unit.GetType())
                    return true;
            }

            foreach (UnitTreeNode u in currentNode.childNodes)
            {
                // Example: A has child B and B has child A; from A, B's type differs, recursion
                // into B finds a child of A's type and returns true.
                if ((!checkedUTNs.ContainsKey(u)) && findIt(u, what, checkedUTNs))
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            string creStr = "";

            // `NO_WAY` gets its own word; otherwise each set flag of the bitmask appends its own
            // word, so combined flags produce several words.
            if (wayOfCreation == CreationInfo.NO_WAY)
            {
                creStr = "sehogy";
            }
            else
            {
                if ((wayOfCreation & CreationInfo.BY_BUILD) != 0)
                {
                    creStr += "építéssel ";
                }

                if ((wayOfCreation & CreationInfo.BY_SHOOT) != 0)
                {
                    creStr += "lövéssel ";
                }

                if ((wayOfCreation & CreationInfo.BY_TRAIN) != 0)
                {
                    creStr += "gyártással";
                }
            }

            StringBuilder prereqStr = new StringBuilder("");

            if (prerequisitments.Count > 0)
            {
                prereqStr.Append("Előfeltételek: ");
                foreach (Research res in prerequisitments)
                {
                    prereqStr.Append(res.getName());
                    prereqStr.Append(" ");
                }
            }

            StringBuilder deprStr = new StringBuilder("");

            if (deprecatedBy.Count > 0)
            {
                deprStr.Append("Elérhetetlenné teszi: ");
                foreach (Research res in deprecatedBy)
                {
                    deprStr.Append(res.getName());
                    deprStr.Append(" ");
                }
            }

            // Cost is shown by wrapping `unit.getCost()` in a `Warehouse`, and `Research` units
            // get an extra marker.
            return String.Format("{0} {1} {2} {3} (létrehozás módja: {4}) {5} {6} {7}",
                hasSomeUnitsOfThisType ? "+" : "", // ha van ilyenem jelöljük egy +-szal
                unit.getName(),
                new Warehouse(unit.getCost()),
                unit is Research ? "[fejlesztés]" : "",
                creStr,
                prereqStr,
                deprStr,
                properties);
        }

        #region ICloneable Members

        public object Clone()
        {
            // Shallow copy: the clone shares `childNodes`, `prerequisitments`, `deprecatedBy` and
            // `unit` with the original.
            return this.MemberwiseClone();
        }

        #endregion
    }

    /// <summary>
    /// Pairs player statistics with a list of tech tree nodes.
    /// </summary>
    internal class AIState
    {
        public Sytavia.CSpaceEngine.PlayerBase.PlayerStatistics unitStatistics;

        public readonly List<UnitTreeNode> currentTechTree = new List<UnitTreeNode>();
    }
}
