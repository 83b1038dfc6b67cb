/*
 * Splits a SlimDX matrix into per-axis scale and Euler angles, and separately reads Euler angles
 * in degrees from a rotation matrix for a chosen axis order. Decompose takes the scale from the
 * lengths of the first three rows and divides it out. It then reads pitch, yaw and roll in
 * radians, forcing pitch to exactly ±90 degrees near the poles. ExtractEulerAngles uses one
 * formula set per AxisRotationOrder and reports through gimbalLock when the middle angle sits at
 * ±90 degrees. Both methods are static and keep no state between calls.
 */
using System;
using static Zalrafen.Basics.Axis;

namespace Zalrafen.Kernel.Gfx
{
    public class MatrixDecomposition
    {
		/// <summary>
		/// Returns scale as the three row lengths and rot as (pitch, yaw, roll) in radians in X, Y
		/// and Z. The translation row plays no part, because only TransformNormal and upper 3x3
		/// entries are read.
		/// </summary>
		public static void Decompose(SlimDX.Matrix matrix, out SlimDX.Vector3 scale, out SlimDX.Vector3 rot)
        {
            scale = new SlimDX.Vector3(1, 1, 1);
            rot   = new SlimDX.Vector3(0, 0, 0);


            // Extract all Vectors to find the scale (Length)
            SlimDX.Vector3 column1 = new SlimDX.Vector3(1, 0, 0);
            // TransformNormal of a unit axis vector returns the matching row of the upper 3x3 part
            // without translation, e.g. (1,0,0) gives (M11, M12, M13).
            column1 = SlimDX.Vector3.TransformNormal(column1, matrix);
            SlimDX.Vector3 column2 = new SlimDX.Vector3(0, 1, 0);
            column2 = SlimDX.Vector3.TransformNormal(column2, matrix);
            SlimDX.Vector3 column3 = new SlimDX.Vector3(0, 0, 1);
            column3 = SlimDX.Vector3.TransformNormal(column3, matrix);

            // Each scale component is the length of one row, so Matrix.Scaling(2, 3, 4) yields
            // scale (2, 3, 4).
            scale.X = column1.Length();
            scale.Y = column2.Length();
            scale.Z = column3.Length();


            // calculate gimbal lock angles
            double yaw = 0;
            double pitch = 0;
            double roll = 0;

            // normalize matrix
            SlimDX.Matrix normalizeMatrix = SlimDX.Matrix.Scaling(1 / scale.X, 1 / scale.Y, 1 / scale.Z);
            // Scaling on the left divides each row by its own length, leaving unit rows. A row of
            // length zero makes its factor infinite, so the entries read below become infinite or
            // NaN.
            matrix = SlimDX.Matrix.Multiply(normalizeMatrix, matrix);

            // A threshold of 0.998 on sin(pitch) is about 86.4 degrees. Beyond it, pitch is set to
            // exactly +90 degrees and yaw and roll are found from the second row instead of the
            // regular Atan2 formulas.
            if (-matrix.M32 > 0.998f)
            {
                pitch = Math.PI / 2;

                column2 = new SlimDX.Vector3(0, 1, 0);
                column2 = SlimDX.Vector3.TransformNormal(column2, matrix);

                // Rounding to six decimals turns noise such as -0.0000001 into zero, which settles
                // the sign tests below.
                column2.X = (float)Math.Round(column2.X, 6);
                column2.Z = (float)Math.Round(column2.Z, 6);

                // Every branch gives Atan2(X, Z), except when both X and Z are negative, where the
                // result is 2π larger. So yaw lies in [-π/2, 3π/2); e.g. X = Z = -1 gives π/4 + π
                // = 5π/4 instead of -3π/4.
                if (column2.Z >= 0)
                {
                    if (column2.X >= 0)
                        yaw = Math.Atan2(column2.X, column2.Z);
                    else
                        yaw = -Math.Atan2(-column2.X, column2.Z);
                }
                else if (column2.X >= 0)
                    yaw = Math.PI - Math.Atan2(column2.X, -column2.Z);
                else
                    yaw = Math.Atan2(-column2.X, -column2.Z) + Math.PI;

                // These two values are the first row turned back by yaw. Rounding to six decimals
                // keeps a value such as 1.0000002 at 1, where Acos would return NaN.
                double M11 = Math.Round(Math.Sin(yaw)*matrix.M21 + Math.Cos(yaw)*matrix.M11, 6);
                double M21 = Math.Round(Math.Sin(yaw)*matrix.M11 - Math.Cos(yaw)*matrix.M21, 6);

                // Both outer branches compute the same thing: roll takes its magnitude from
                // Acos(M11) and its sign from M21, which is negative when M21 is zero or below.
                // E.g. M11 = 0 and M21 = 1 give roll = +π/2.
                if (M11 > 0)
                {
                    if (M21 > 0)
                        roll = Math.Abs(Math.Acos(M11));
                    else
                        roll = -Math.Abs(Math.Acos(M11));
                }
                else
                {
                    if (M21 > 0)
                        roll = Math.Abs(Math.Acos(M11));
                    else
                        roll = -Math.Abs(Math.Acos(M11));
                }
            }
            else if (-matrix.M32 < -0.998f)
            {
                pitch = -Math.PI / 2;

                // This mirrors the branch above for pitch at -90 degrees. The negated axis makes
                // column2 the negated second row, so yaw is read from the opposite direction.
                column2 = new SlimDX.Vector3(0, -1, 0);
                column2 = SlimDX.Vector3.TransformNormal(column2, matrix);

                column2.X = (float)Math.Round(column2.X, 6);
                column2.Z = (float)Math.Round(column2.Z, 6);

                if (column2.Z >= 0)
                {
                    if (column2.X >= 0)
                        yaw = Math.Atan2(column2.X, column2.Z);
                    else
                        yaw = -Math.Atan2(-column2.X, column2.Z);
                }
                else if (column2.X >= 0)
                    yaw = Math.PI - Math.Atan2(column2.X, -column2.Z);
                else
                    yaw = Math.Atan2(-column2.X, -column2.Z) + Math.PI;

                double M11 = Math.Round(Math.Sin(yaw) * matrix.M21 + Math.Cos(yaw) * matrix.M11, 6);
                double M21 = Math.Round(Math.Sin(yaw) * matrix.M11 - Math.Cos(yaw) * matrix.M21, 6);

                if (M11 > 0)
                {
                    if (M21 > 0)
                        roll = Math.Abs(Math.Acos(M11));
                    else
                        roll = -Math.Abs(Math.Acos(M11));
                }
                else
                {
                    if (M21 > 0)
                        roll = Math.Abs(Math.Acos(M11));
                    else
                        roll = -Math.Abs(Math.Acos(M11));
                }
            }
            else
            {
                // With unit rows, M32 is -sin(pitch), and yaw and roll come from Atan2 pairs. The
                // identity matrix gives M32 = 0 and all three angles 0.
                yaw = Math.Atan2(matrix.M31, matrix.M33);
                pitch = Math.Asin(-matrix.M32);
                roll = Math.Atan2(matrix.M12, matrix.M22);
            }

            rot.X = (float)pitch;
            rot.Y = (float)yaw;
            rot.Z = (float)roll;
        }

		/// <summary>
		/// Returns angles in degrees. The middle angle is Asin of a single entry, so the matrix
		/// must hold rotation without scale; an entry beyond ±1 by more than the tolerance gives
		/// NaN. An order not handled here yields three zeros and gimbalLock false.
		/// </summary>
		public static void ExtractEulerAngles(SlimDX.Matrix rotationMatrix, AxisRotationOrder order, out float eulerAngleX, out float eulerAngleY, out float eulerAngleZ, out bool gimbalLock)
		{
			switch (order)
			{
				case AxisRotationOrder.ZXY:
				{
					float eulerExZxy, eulerEyZxy, eulerEzZxy;

					// Every case follows one plan: a single entry is the sine of the middle angle.
					// If its magnitude is not within 1e-5 of 1, the outer angles come from Atan2.
					// Otherwise one outer angle is fixed at 0, the middle one is set to ±90
					// degrees, and the other outer angle takes the whole remaining rotation.
					if (Math.Abs(Math.Abs(rotationMatrix.M32) - 1.0f) > 0.00001f)
					{
						eulerExZxy = (float)(-(float)Math.Asin(rotationMatrix.M32));

						// Asin returns an angle strictly inside ±90 degrees here, so its cosine is
						// positive and dividing both Atan2 arguments by it leaves the result
						// unchanged. E.g. M31 = 0 and M33 = 1 give Y = 0.
						eulerEyZxy = (float)(Math.Atan2(rotationMatrix.M31 / Math.Cos(eulerExZxy), rotationMatrix.M33 / Math.Cos(eulerExZxy)));
						eulerEzZxy = (float)(Math.Atan2(rotationMatrix.M12 / Math.Cos(eulerExZxy), rotationMatrix.M22 / Math.Cos(eulerExZxy)));

						gimbalLock = false;
					}
					else
					{
						// Reached when |M32| is within 1e-5 of 1, such as 0.999995, so values just
						// short of ±1 count as locked too.
						eulerEyZxy = 0.0f;
						gimbalLock = true;

						// M32 near -1 gives X = +90 degrees, matching -Asin(M32) in the regular
						// case.
						if (Math.Abs(rotationMatrix.M32 + 1.0f) < 0.00001f)
						{
							eulerExZxy = (float) (0.5f*Math.PI);
							eulerEzZxy = (float) (eulerEyZxy + Math.Atan2(-1.0f*rotationMatrix.M21, rotationMatrix.M23));
						}
						else
						{
							eulerExZxy = (float) (-0.5f*Math.PI);
							eulerEzZxy = (float) (-1.0f*eulerEyZxy + Math.Atan2(-1.0f*rotationMatrix.M21, -1.0f*rotationMatrix.M23));
						}
					}

					// Radians to degrees, e.g. 0.5π becomes 90.
					eulerAngleX = (float) (eulerExZxy/Math.PI*180);
					eulerAngleY = (float) (eulerEyZxy/Math.PI*180);
					eulerAngleZ = (float) (eulerEzZxy/Math.PI*180);
                }
				break;

				case AxisRotationOrder.ZYX:
				{
					float eulerExZyx, eulerEyZyx, eulerEzZyx;

					if (Math.Abs(Math.Abs(rotationMatrix.M31) - 1.0f) > 0.00001f)
					{
						eulerEyZyx = (float)Math.Asin(rotationMatrix.M31);

						eulerEzZyx = (float)(Math.Atan2(-1.0f*rotationMatrix.M21 / Math.Cos(eulerEyZyx), rotationMatrix.M11 / Math.Cos(eulerEyZyx)));
						eulerExZyx = (float)(Math.Atan2(-1.0f*rotationMatrix.M32 / Math.Cos(eulerEyZyx), rotationMatrix.M33 / Math.Cos(eulerEyZyx)));

						gimbalLock = false;
					}
					else
					{
						eulerExZyx = 0.0f;
						gimbalLock = true;

						if (Math.Abs(rotationMatrix.M31 + 1.0f) < 0.00001f)
						{
							eulerEyZyx = (float)(0.5f*Math.PI);
							eulerEzZyx = (float)(eulerExZyx + Math.Atan2(rotationMatrix.M12 , rotationMatrix.M22));
                        }
						else
						{
							eulerEyZyx = (float)(-0.5f*Math.PI);
							eulerEzZyx = (float)(-1.0f*eulerExZyx + Math.Atan2(-1.0f*rotationMatrix.M12, -1.0f * rotationMatrix.M22));
						}
					}

					eulerAngleX = (float)(eulerExZyx / Math.PI * 180);
					eulerAngleY = (float)(eulerEyZyx / Math.PI * 180);
					eulerAngleZ = (float)(eulerEzZyx / Math.PI * 180);
				}
				break;

				case AxisRotationOrder.YZX:
				{
					float eulerEyYzx, eulerEzYzx, eulerExYzx;

					if (Math.Abs(Math.Abs(rotationMatrix.M21) - 1.0f) > 0.00001f)
					{
						eulerExYzx = (float)(-1.0f * Math.Asin(rotationMatrix.M21));

						eulerEyYzx = (float)Math.Atan2(rotationMatrix.M31/Math.Cos(eulerExYzx), rotationMatrix.M11 / Math.Cos(eulerExYzx));
						eulerEzYzx = (float)Math.Atan2(rotationMatrix.M23/Math.Cos(eulerExYzx), rotationMatrix.M22 / Math.Cos(eulerExYzx));

						gimbalLock = false;
					}
					else
					{
						eulerEzYzx = 0.0f;
						gimbalLock = true;

						if (Math.Abs(rotationMatrix.M21 + 1.0f) < 0.00001f)
						{
							eulerExYzx = (float) (Math.PI*0.5f);
							eulerEyYzx = (float) (eulerEzYzx + Math.Atan2(rotationMatrix.M13, rotationMatrix.M12));
						}
						else
						{
							eulerExYzx = (float) (-1.0f*Math.PI*0.5f);
							eulerEyYzx = (float) (-1.0f*eulerEzYzx + Math.Atan2(-1.0f*rotationMatrix.M13, -1.0f*rotationMatrix.M12));
						}
					}

					// The angle taken from Asin(M21) is held in eulerExYzx but reported as
					// eulerAngleZ. eulerEzYzx, which is set to 0 when locked, is reported as
					// eulerAngleX.
					eulerAngleX = (float)(eulerEzYzx / Math.PI * 180);
					eulerAngleY = (float)(eulerEyYzx / Math.PI * 180);
					eulerAngleZ = (float)(eulerExYzx / Math.PI * 180);
				}
				break;

				case AxisRotationOrder.YXZ:
				{
					float eulerEyYxz, eulerEzYxz, eulerExYxz;

					if (Math.Abs(Math.Abs(rotationMatrix.M23) - 1.0f) > 0.00001f)
					{
						eulerExYxz = (float)(Math.Asin(rotationMatrix.M23));

						eulerEyYxz = (float)(Math.Atan2(-1.0f * rotationMatrix.M13 / Math.Cos(eulerExYxz), rotationMatrix.M33 / Math.Cos(eulerExYxz)));
						eulerEzYxz = (float)(Math.Atan2(-1.0f * rotationMatrix.M21 / Math.Cos(eulerExYxz), rotationMatrix.M22 / Math.Cos(eulerExYxz)));

						gimbalLock = false;
					}
					else
					{
						eulerEzYxz = 0.0f;
						gimbalLock = true;

						// The branch test reads M23, the same entry as the lock test above, so
						// M23 = +1 gives +90 degrees, matching Asin(M23) in the regular case.
						if (Math.Abs(rotationMatrix.M23 - 1.0f) < 0.00001f)
						{
							eulerExYxz = (float)(Math.PI * 0.5f);
							eulerEyYxz = (float)(Math.Atan2(rotationMatrix.M31, rotationMatrix.M11) -eulerEzYxz);
                        }
						else
						{
							eulerExYxz = (float)(-1.0f * Math.PI * 0.5f);
							eulerEyYxz = (float)(Math.Atan2(-1.0f * rotationMatrix.M31, -1.0f * rotationMatrix.M11) + eulerEzYxz);
						}
					}

					eulerAngleX = (float)(eulerExYxz / Math.PI * 180);
					eulerAngleY = (float)(eulerEyYxz / Math.PI * 180);
					eulerAngleZ = (float)(eulerEzYxz / Math.PI * 180);
				}
				break;

				case AxisRotationOrder.XYZ:
				{
					float eulerExXyz, eulerEyXyz, eulerEzXyz;

					if (Math.Abs(Math.Abs(rotationMatrix.M13) - 1.0f) > 0.00001f)
					{
						eulerEyXyz = (float)(Math.Asin(-1.0f * rotationMatrix.M13));

						eulerEzXyz = (float)(Math.Atan2(rotationMatrix.M12 / Math.Cos(eulerEyXyz), rotationMatrix.M11 / Math.Cos(eulerEyXyz)));
						eulerExXyz = (float)(Math.Atan2(rotationMatrix.M23 / Math.Cos(eulerEyXyz), rotationMatrix.M33 / Math.Cos(eulerEyXyz)));

						gimbalLock = false;
					}
					else
					{
						eulerEzXyz = 0.0f;
						gimbalLock = true;

						// M13 near -1 gives Y = +90 degrees, matching Asin(-M13) in the regular
						// case.
						if (Math.Abs(rotationMatrix.M13 + 1.0f) < 0.00001f)
						{
							eulerEyXyz = (float)(Math.PI * 0.5f);
							eulerExXyz = (float)(eulerEzXyz + Math.Atan2(-1.0f * rotationMatrix.M32, rotationMatrix.M22));
						}
						else
						{
							eulerEyXyz = (float)(-1.0f * Math.PI * 0.5f);
							eulerExXyz = (float)(-1.0f * eulerEzXyz + Math.Atan2(rotationMatrix.M32, -1.0f * rotationMatrix.M22));
						}
					}

					eulerAngleX = (float)(eulerExXyz / Math.PI * 180);
					eulerAngleY = (float)(eulerEyXyz / Math.PI * 180);
					eulerAngleZ = (float)(eulerEzXyz / Math.PI * 180);
				}
				break;

				
				case AxisRotationOrder.XZY:
				{
					float eulerExXzy, eulerEyXzy, eulerEzXzy;

					if (Math.Abs(Math.Abs(rotationMatrix.M12) - 1.0f) > 0.00001f)
					{
						eulerEzXzy = (float)(Math.Asin(rotationMatrix.M12));

						eulerEyXzy =(float) (Math.Atan2(-1.0f * rotationMatrix.M13 / Math.Cos(eulerEzXzy), rotationMatrix.M11 / Math.Cos(eulerEzXzy)));
						eulerExXzy =(float) (Math.Atan2(-1.0f * rotationMatrix.M32 / Math.Cos(eulerEzXzy), rotationMatrix.M22 / Math.Cos(eulerEzXzy)));

						gimbalLock = false;
					}
					else
					{
						eulerEyXzy = 0.0f;
						gimbalLock = true;

						if (Math.Abs(rotationMatrix.M12 + 1.0f) < 0.00001f)
						{
							eulerEzXzy = (float)(Math.PI * 0.5f);
							eulerExXzy = (float)(eulerEyXzy + Math.Atan2(rotationMatrix.M21, rotationMatrix.M31));
						}
						else
						{
							eulerEzXzy = (float)(-1.0f * Math.PI * 0.5f);
							eulerExXzy = (float)(-1.0f * eulerEyXzy + Math.Atan2(-1.0f * rotationMatrix.M21, -1.0f * rotationMatrix.M31));

						}
					}

					eulerAngleX = (float)(eulerExXzy / Math.PI * 180);
					eulerAngleY = (float)(eulerEyXzy / Math.PI * 180);
					eulerAngleZ = (float)(eulerEzXzy / Math.PI * 180);
				}

				break;

				default:
				{
					eulerAngleX = 0.0f;
					eulerAngleY = 0.0f;
					eulerAngleZ = 0.0f;
					gimbalLock = false;
				}
				break;
			}
		}


	}

}
