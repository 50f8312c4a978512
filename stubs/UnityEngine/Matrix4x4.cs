// Stand-in for the engine's math types: Matrix4x4, a 4x4 transform (column vectors, M * p).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds a 4x4 float matrix in named row-by-column fields. TRS normalises the rotation, scales
    /// each rotation column by the matching scale component and puts the position in the last
    /// column. The * operator flattens both matrices into 16-cell arrays and multiplies row by
    /// column. MultiplyPoint3x4 and MultiplyVector use only the upper three rows and ignore the
    /// bottom row, and MultiplyVector also leaves out the translation column.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            q.Normalize();
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            // Rotation columns, each scaled by the matching scale component.
            return new Matrix4x4
            {
                m00 = (1f - 2f * (yy + zz)) * s.x, m01 = 2f * (xy - wz) * s.y, m02 = 2f * (xz + wy) * s.z, m03 = pos.x,
                m10 = 2f * (xy + wz) * s.x, m11 = (1f - 2f * (xx + zz)) * s.y, m12 = 2f * (yz - wx) * s.z, m13 = pos.y,
                m20 = 2f * (xz - wy) * s.x, m21 = 2f * (yz + wx) * s.y, m22 = (1f - 2f * (xx + yy)) * s.z, m23 = pos.z,
                m33 = 1f,
            };
        }

        public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.Cells(), y = b.Cells(), r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i * 4 + j] = x[i * 4] * y[j] + x[i * 4 + 1] * y[4 + j] + x[i * 4 + 2] * y[8 + j] + x[i * 4 + 3] * y[12 + j];
            return new Matrix4x4
            {
                m00 = r[0], m01 = r[1], m02 = r[2], m03 = r[3],
                m10 = r[4], m11 = r[5], m12 = r[6], m13 = r[7],
                m20 = r[8], m21 = r[9], m22 = r[10], m23 = r[11],
                m30 = r[12], m31 = r[13], m32 = r[14], m33 = r[15],
            };
        }

        private float[] Cells() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        // General inverse by cofactors (in double); a singular matrix gives zero.
        public Matrix4x4 inverse
        {
            get
            {
                double a00 = m00, a01 = m01, a02 = m02, a03 = m03;
                double a10 = m10, a11 = m11, a12 = m12, a13 = m13;
                double a20 = m20, a21 = m21, a22 = m22, a23 = m23;
                double a30 = m30, a31 = m31, a32 = m32, a33 = m33;

                // 2x2 minors of the top two rows (s) and bottom two rows (c).
                double s0 = a00 * a11 - a10 * a01;
                double s1 = a00 * a12 - a10 * a02;
                double s2 = a00 * a13 - a10 * a03;
                double s3 = a01 * a12 - a11 * a02;
                double s4 = a01 * a13 - a11 * a03;
                double s5 = a02 * a13 - a12 * a03;
                double c5 = a22 * a33 - a32 * a23;
                double c4 = a21 * a33 - a31 * a23;
                double c3 = a21 * a32 - a31 * a22;
                double c2 = a20 * a33 - a30 * a23;
                double c1 = a20 * a32 - a30 * a22;
                double c0 = a20 * a31 - a30 * a21;

                double det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
                if (det == 0.0)
                    return default;
                double k = 1.0 / det;

                return new Matrix4x4
                {
                    m00 = (float)((a11 * c5 - a12 * c4 + a13 * c3) * k),
                    m01 = (float)((-a01 * c5 + a02 * c4 - a03 * c3) * k),
                    m02 = (float)((a31 * s5 - a32 * s4 + a33 * s3) * k),
                    m03 = (float)((-a21 * s5 + a22 * s4 - a23 * s3) * k),
                    m10 = (float)((-a10 * c5 + a12 * c2 - a13 * c1) * k),
                    m11 = (float)((a00 * c5 - a02 * c2 + a03 * c1) * k),
                    m12 = (float)((-a30 * s5 + a32 * s2 - a33 * s1) * k),
                    m13 = (float)((a20 * s5 - a22 * s2 + a23 * s1) * k),
                    m20 = (float)((a10 * c4 - a11 * c2 + a13 * c0) * k),
                    m21 = (float)((-a00 * c4 + a01 * c2 - a03 * c0) * k),
                    m22 = (float)((a30 * s4 - a31 * s2 + a33 * s0) * k),
                    m23 = (float)((-a20 * s4 + a21 * s2 - a23 * s0) * k),
                    m30 = (float)((-a10 * c3 + a11 * c1 - a12 * c0) * k),
                    m31 = (float)((a00 * c3 - a01 * c1 + a02 * c0) * k),
                    m32 = (float)((-a30 * s3 + a31 * s1 - a32 * s0) * k),
                    m33 = (float)((a20 * s3 - a21 * s1 + a22 * s0) * k),
                };
            }
        }
    }
}
