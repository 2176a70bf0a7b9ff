#region

using System;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Documents;

#endregion

// ReSharper disable once CheckNamespace
namespace Selmevex.Core.Framework
{
    /// <summary>
    ///     Used by 2D drawings.
    /// </summary>
    [Serializable]
    public class Balloon : IBalloon
    {
        private string text;
        private double textHeightInMeters;
        private Vector3d position;
        private Vector3d planeNormal;
        private Vector3d upVector;

        /// <summary>
        /// The vectors are stored as passed in and are not copied, so the caller's instances are
        /// shared.
        /// </summary>
        public Balloon(Guid id, bool isKeyCharacteristic, ICadDagComponent ownerComponent,
            string text, double textHeightInMeters, Vector3d position, Vector3d planeNormal, Vector3d upVector)
        {
            Id = id;
            IsKeyCharacteristic = isKeyCharacteristic;
            OwnerComponent = ownerComponent;
            Text = text;
            TextHeightInMeters = textHeightInMeters;
            Position = position;
            PlaneNormal = planeNormal;
            UpVector = upVector;
        }

        /// <summary>
        ///     Component or assembly which owns the annotated geometry.  Can be null for annotations on the drawing itself.
        /// </summary>
        public ICadDagComponent OwnerComponent { get; }

        /// <summary>
        ///     GuidId from "Id" metadata attribute.  Only present for MBD archives.
        ///     Otherwise, "an identifier" which is stable within a single script
        ///     and allows identitification of the balloon.
        /// </summary>
        public Guid Id { get; }

        public bool IsKeyCharacteristic { get; }

        /// <summary>
        ///     Balloon text
        /// </summary>
        public string Text
        {
            get => text;
            set => text = value;
        }

        /// <summary>
        ///     In meters
        /// </summary>
        public double TextHeightInMeters
        {
            get => textHeightInMeters;
            set => textHeightInMeters = value;
        }

        public Vector3d Position
        {
            get => position;
            set => position = value;
        }

        /// <summary>
        ///     Normal to drawing plane, so that a 3d viewer can orient the balloon properly
        /// </summary>
        public Vector3d PlaneNormal
        {
            get => planeNormal;
            set => planeNormal = value;
        }

        /// <summary>
        /// Along with PlaneNormal, this sets how the balloon text is oriented on its plane.
        /// </summary>
        public Vector3d UpVector
        {
            get => upVector;
            set => upVector = value;
        }
    }
}
