/*
 * Plain data holders describe named views: clipping planes as a point and normal, entity
 * placements pairing an id with a transform, and view instances that collect GDT ids, GDT types
 * and placements. JtViewKey pairs a component id with a view id and compares by value, so it can
 * serve as a dictionary or set key.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class ViewClippingPlane
    {
        public Vector3d point;
        public Vector3d normal;
        /// <summary>
        /// Stores both vectors exactly as given, so the normal is not rescaled here.
        /// </summary>
        public ViewClippingPlane(Vector3d inPoint, Vector3d inNormal)
        {
            this.point = inPoint;
            this.normal = inNormal;
        }
    }
    public class ViewClippingPlanes
    {
        /// <summary>
        /// Only the reference is readonly; the list itself still grows through Add.
        /// </summary>
        public readonly List<ViewClippingPlane> clippingPlanes = new List<ViewClippingPlane>();
        public void Add(ViewClippingPlane clippingPlane)
        {
            this.clippingPlanes.Add(clippingPlane);
        }
    }
    public class ViewEntityPlacement
    {
        public string entityId;
        public Matrix4x4 transform;

        public ViewEntityPlacement(string inEntityId, Matrix4x4 inTransform)
        {
            this.entityId = inEntityId;
            this.transform = inTransform;
        }
        override public String ToString()
        {
            return "Placement has entityId: '" + entityId + "' and transform: " + transform.ToString();
        }
    }
    public class ViewInstance
    {
        public int selmevexComponentId;
        public string viewId;
        public INamedView view;
        public List<string> gdtIds;
        public List<Int32> gdtTypes;
        public List<ViewEntityPlacement> placements;

        /// <summary>
        /// All three lists start empty, so callers can add to them at once without null checks.
        /// </summary>
        public ViewInstance()
        {
            gdtIds = new List<string>();
            gdtTypes = new List<Int32>();
            placements = new List<ViewEntityPlacement>();
        }
    }
    public class JtViewKey
    {
        public string componentId;
        public string viewId;

        /// <summary>
        /// The component id comes from the JT hierarchy node by casting the unit pointer to its
        /// base hierarchy pointer.
        /// </summary>
        unsafe public JtViewKey(JtkUnitHierarchy* pc, string vid)
        {
            this.componentId = JtOpen.GetJtkId((JtkHierarchy*)pc);
            this.viewId = vid;
        }
        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance.
            if (obj != null && this.GetType() == obj.GetType())
            {
                JtViewKey jtref = obj as JtViewKey;
                return jtref.componentId == this.componentId &&
                    jtref.viewId == this.viewId;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Keys that are equal have equal strings, so their length sum matches: "ab" and "xyz"
            // give 5.
            return this.componentId.Length + this.viewId.Length;
        }
        override public String ToString()
        {
            return "ViewKey has componentId: '" + componentId + "' and viewId: '" + viewId + "'";
        }
    }
}
