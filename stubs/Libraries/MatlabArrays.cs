// Stand-in for MathWorks.MATLAB.NET.Arrays (the MATLAB runtime's arrays, not served by any
// registry): value containers with MATLAB's meaning. Elements are kept column-major; subscripts
// are 1-based; a vector made from a .NET array is a 1xN row.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MathWorks.MATLAB.NET.Arrays
{
    public enum MWArrayComponent
    {
        Real,
        Imaginary,
    }

    public abstract class MWArray
    {
        public int[] Dimensions { get; protected set; }

        public virtual bool IsComplex => false;

        public bool IsLogicalArray => this is MWLogicalArray;

        public bool IsScalar => Dimensions.Aggregate(1, (a, b) => a * b) == 1;

        public MWArray this[params int[] indices] => _Element(_Offset(indices));

        /// <summary>
        /// A matrix gives T[rows, cols].
        /// </summary>
        public abstract Array ToArray();

        protected abstract MWArray _Element(int offset);

        /// <summary>
        /// One subscript counts through the elements; more are row, column and so on.
        /// </summary>
        protected int _Offset(int[] indices)
        {
            if (indices.Length == 1)
            {
                return indices[0] - 1;
            }
            int offset = 0, stride = 1;
            for (int i = 0; i < indices.Length; i++)
            {
                int size = i < Dimensions.Length ? Dimensions[i] : 1;
                if (indices[i] < 1 || indices[i] > size)
                {
                    throw new IndexOutOfRangeException();
                }
                offset += (indices[i] - 1) * stride;
                stride *= size;
            }
            return offset;
        }

        protected static T[,] _ToMatrix<T>(int[] dims, Func<int, T> element)
        {
            var result = new T[dims[0], dims[1]];
            for (int c = 0; c < dims[1]; c++)
            {
                for (int r = 0; r < dims[0]; r++)
                {
                    result[r, c] = element(c * dims[0] + r);
                }
            }
            return result;
        }
    }

    public class MWNumericArray : MWArray
    {
        private readonly double[] _Real;
        private readonly double[] _Imag;

        public MWNumericArray(double value) : this(1, 1, new[] { value }, null) { }

        public MWNumericArray(int value) : this((double)value) { }

        public MWNumericArray(double[] row) : this(1, row.Length, row, null) { }

        public MWNumericArray(int[] row) : this(row.Select(x => (double)x).ToArray()) { }

        public MWNumericArray(double[] real, double[] imaginary) : this(1, real.Length, real, imaginary) { }

        public MWNumericArray(double[,] matrix)
            : this(matrix.GetLength(0), matrix.GetLength(1), Enumerable.Range(0, matrix.Length).Select(i => matrix[i % matrix.GetLength(0), i / matrix.GetLength(0)]).ToArray(), null) { }

        /// <summary>
        /// The data is column-major; a null imaginary part makes a real array.
        /// </summary>
        public MWNumericArray(int rows, int columns, double[] real, double[] imaginary)
        {
            Dimensions = new[] { rows, columns };
            _Real = real.ToArray();
            _Imag = imaginary?.ToArray();
        }

        public override bool IsComplex => _Imag != null;

        public new MWNumericArray this[params int[] indices] => (MWNumericArray)_Element(_Offset(indices));

        public override Array ToArray()
        {
            return ToArray(MWArrayComponent.Real);
        }

        public Array ToArray(MWArrayComponent component)
        {
            var data = component == MWArrayComponent.Real ? _Real : _Imag ?? new double[_Real.Length];
            return _ToMatrix(Dimensions, i => data[i]);
        }

        public int ToScalarInteger()
        {
            return (int)_Real[0];
        }

        protected override MWArray _Element(int offset)
        {
            return new MWNumericArray(1, 1, new[] { _Real[offset] }, _Imag == null ? null : new[] { _Imag[offset] });
        }

        public static explicit operator double(MWNumericArray array)
        {
            return array._Real[0];
        }
    }

    public class MWLogicalArray : MWArray
    {
        private readonly bool[] _Data;

        public MWLogicalArray(bool value) : this(new[] { value }) { }

        public MWLogicalArray(bool[] row)
        {
            Dimensions = new[] { 1, row.Length };
            _Data = row.ToArray();
        }

        public override Array ToArray()
        {
            return _ToMatrix(Dimensions, i => _Data[i]);
        }

        protected override MWArray _Element(int offset)
        {
            return new MWLogicalArray(_Data[offset]);
        }

        public static explicit operator bool(MWLogicalArray array)
        {
            return array._Data[0];
        }
    }

    public class MWCharArray : MWArray
    {
        private readonly string _Text;

        public MWCharArray(string text)
        {
            Dimensions = new[] { 1, text.Length };
            _Text = text;
        }

        public override Array ToArray()
        {
            return _ToMatrix(Dimensions, i => _Text[i]);
        }

        public override string ToString()
        {
            return _Text;
        }

        protected override MWArray _Element(int offset)
        {
            return new MWCharArray(_Text[offset].ToString());
        }
    }

    public class MWStringArray : MWArray
    {
        private readonly string[] _Data;

        /// <summary>
        /// A single dimension d gives a 1xd array.
        /// </summary>
        public MWStringArray(int[] dimensions)
        {
            Dimensions = dimensions.Length == 1 ? new[] { 1, dimensions[0] } : dimensions.ToArray();
            _Data = new string[Dimensions.Aggregate(1, (a, b) => a * b)];
        }

        public new string this[params int[] indices]
        {
            get { return _Data[_Offset(indices)]; }
            set { _Data[_Offset(indices)] = value; }
        }

        public override Array ToArray()
        {
            return _ToMatrix(Dimensions, i => _Data[i]);
        }

        protected override MWArray _Element(int offset)
        {
            var element = new MWStringArray(new[] { 1 });
            element[1] = _Data[offset];
            return element;
        }
    }

    /// <summary>
    /// A 1x1 struct, built from alternating field-name and value items and read by field name.
    /// </summary>
    public class MWStructArray : MWArray
    {
        private readonly Dictionary<string, MWArray> _Fields = new Dictionary<string, MWArray>();

        public MWStructArray(params MWArray[] namesAndValues)
        {
            Dimensions = new[] { 1, 1 };
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                _Fields[namesAndValues[i].ToString()] = namesAndValues[i + 1];
            }
        }

        /// <summary>
        /// Null when the struct has no such field.
        /// </summary>
        public MWArray this[string field] => _Fields.TryGetValue(field, out MWArray value) ? value : null;

        public override Array ToArray()
        {
            return new[,] { { this } };
        }

        protected override MWArray _Element(int offset)
        {
            return this;
        }
    }
}
