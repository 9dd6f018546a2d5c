/*
 * Holds a 2x2 float matrix as two row arrays, indexed m[row][col]. It provides rotation matrices,
 * in-place scaling, transposition, multiplication with a 2D point, and element-wise sum,
 * difference and matrix product, with each operator returning a new matrix.
 */
using System;

namespace SolnoLor.Common.DataObjects
{
	/// <summary>
	/// A 2 dimensional matrix
	/// </summary>
	public class Matrix_2D
	{
		private float[][] matrix;

		public Matrix_2D()
		{
			initialize();
		}

		/// <summary>
		/// The angle is in radians, as Math.Cos and Math.Sin take it. Applied to a point as a
		/// column vector, a positive angle rotates counterclockwise in a y-up frame: 90 degrees
		/// maps (1,0) to (0,1).
		/// </summary>
		public static Matrix_2D getRotationMatrix(float angle)
		{
			Matrix_2D m = new Matrix_2D();
			float cos = (float)Math.Cos(angle);
			float sin = (float)Math.Sin(angle);
			m[0][0] = cos;
			m[0][1] = -sin;
			m[1][0] = sin;
			m[1][1] = cos;
			return m;
		}

		/// <summary>
		/// Scales this matrix in place instead of returning a new one.
		/// </summary>
		public void scalarMultiplication(float scalar)
		{
			for (int i = 0; i < 2; i++) {
				for (int j = 0; j < 2; j++) {
					matrix[i][j] *= scalar;
				}
			}
		}

		public Matrix_2D getTransposeMatrix()
		{
			Matrix_2D m = new Matrix_2D();
			for (int i = 0; i < 2; i++) {
				for (int j = 0; j < 2; j++) {
					m[i][j] = matrix[j][i];
				}
			}
			return m;
		}

		public PointF_2D vectorMultiplication(PointF_2D point)
		{
			// Treats the point as a column vector: row 0 gives X and row 1 gives Y.
			return new PointF_2D { X = point.X * matrix[0][0] + point.Y * matrix[0][1], Y = point.X * matrix[1][0] + point.Y * matrix[1][1] };
		}

		private void initialize()
		{
			matrix = new float[2][];
			for (int i = 0; i < 2; i++) {
				matrix[i] = new float[2];
			}
		}

		/// <summary>
		/// Returns the row array itself, so m[i][j] = x writes into this matrix, while the setter
		/// replaces a whole row.
		/// </summary>
		public float[] this[int index]
		{
			get
			{
				return matrix[index];
			}
			set
			{
				matrix[index] = value;
			}
		}

		public static Matrix_2D operator +(Matrix_2D m1, Matrix_2D m2)
		{
			Matrix_2D m = new Matrix_2D();
			for (int i = 0; i < 2; i++) {
				for (int j = 0; j < 2; j++) {
					m[i][j] = m1[i][j] + m2[i][j];
				}
			}
			return m;
		}

		public static Matrix_2D operator -(Matrix_2D m1, Matrix_2D m2)
		{
			Matrix_2D m = new Matrix_2D();
			for (int i = 0; i < 2; i++) {
				for (int j = 0; j < 2; j++) {
					m[i][j] = m1[i][j] - m2[i][j];
				}
			}
			return m;
		}

		/// <summary>
		/// Relies on the new matrix starting at zeros, because the inner loop accumulates with +=.
		/// </summary>
		public static Matrix_2D operator *(Matrix_2D m1, Matrix_2D m2)
		{
			Matrix_2D m = new Matrix_2D();
			for (int i = 0; i < 2; i++) {
				for (int j = 0; j < 2; j++) {
					for (int k = 0; k < 2; k++) {
						m[i][j] += m1[i][k] * m2[k][j];
					}
				}
			}
			return m;
		}
	}
}
