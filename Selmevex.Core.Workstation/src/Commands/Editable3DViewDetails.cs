/*
 * Holds a camera position, a view direction and a field of view as public fields.
 */
using System.Windows.Media.Media3D;

namespace Selmevex.Core.Workstation.Commands
{
	public class Editable3DViewDetails
	{
		public Vector3D CameraPosition;
		public Vector3D CameraDirection;
		public double CameraFOV;
	}
}
