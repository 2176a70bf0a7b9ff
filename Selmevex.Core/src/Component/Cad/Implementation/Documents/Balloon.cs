/*
 * Holds one balloon label placed in 3D: its text, text height, position, and the plane it is drawn
 * in (a normal and an up vector). Its id, key-characteristic flag and owner component are fixed
 * when it is constructed. The text and placement can be changed later through setters.
 */
#region Using Statements

using System;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

#endregion Using Statements

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class Balloon : IBalloon
    {
        /// <summary>
        /// Readonly and set only in the constructor, so a balloon keeps the same Guid for its whole
        /// life.
        /// </summary>
        private readonly Guid id;
        private readonly bool isKeyCharacteristic;
        private readonly ICadDagComponent ownerComponent;

        public ICadDagComponent OwnerComponent
        {
            get { return ownerComponent; }
        }

        private string text;
        private double textHeightInMeters;
        private Point3d position;
        private Vector3d planeNormal;
        private Vector3d upVector;

        /// <summary>
        /// Assigns the mutable values through their property setters. The id, flag and owner go
        /// straight into readonly fields.
        /// </summary>
        public Balloon(Guid id, bool isKeyCharacteristic, ICadDagComponent ownerComponent, string text, double textHeightInMeters, Point3d position, Vector3d planeNormal, Vector3d upVector)
        {
            this.id = id;
            this.isKeyCharacteristic = isKeyCharacteristic;
            this.ownerComponent = ownerComponent;
            Text = text;
            TextHeightInMeters = textHeightInMeters;
            Position = position;
            PlaneNormal = planeNormal;
            UpVector = upVector;
        }

        public Guid Id
        {
            get { return id; }
        }

        public bool IsKeyCharacteristic
        {
            get { return isKeyCharacteristic; }
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public double TextHeightInMeters
        {
            get { return textHeightInMeters; }
            set { textHeightInMeters = value; }
        }

        public Point3d Position
        {
            get { return position; }
            set { position = value; }
        }

        public Vector3d PlaneNormal
        {
            get { return planeNormal; }
            set { planeNormal = value; }
        }

        public Vector3d UpVector
        {
            get { return upVector; }
            set { upVector = value; }
        }
    }
}
