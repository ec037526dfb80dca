/*
 * Accumulates weighted per-cluster sums for registered channels and reads them back as means and
 * central second moments. Callers register channels, then call Begin, which fixes a flat layout
 * and sizes the buffers; after that they add weights and weighted values per cluster and read
 * results. Each cluster's block holds, per channel, its mean sums, followed for second-moment
 * channels by the upper triangle of its outer-product sums. Means divide by the total given to
 * AddWeight, so weights must be added separately from values.
 */
using System;
using System.Collections.Generic;
using LocalizedStrings = App.Resources;
namespace Krill.Data.Hlod;
/// <summary>
/// An index into the issuing accumulator's channel list. Only this assembly can construct one, and
/// a default handle refers to channel 0.
/// </summary>
public readonly struct KrillMomentChannelHandle
{
    private readonly int _index;
    internal KrillMomentChannelHandle(int index) => _index = index;
    internal int Index => _index;
}
public sealed class KrillMomentAccumulator
{
    private readonly List<ChannelDescriptor> _channels = new();
    private double[] _weights = Array.Empty<double>();
    private double[] _values = Array.Empty<double>();
    private int _componentsPerCluster;
    private int _clusterCount;
    /// <summary>
    /// Set by the first Begin; from then on the layout is fixed and RegisterChannel throws.
    /// </summary>
    private bool _descriptorsSealed;
    /// <summary>
    /// Returns a handle whose index is the registration order. A dimension of zero or less throws.
    /// </summary>
    public KrillMomentChannelHandle RegisterChannel(string name, int dimension, KrillMomentOrder order)
    {
        if (_descriptorsSealed) throw new InvalidOperationException(LocalizedStrings.StringTable.GetString1027());
        if (dimension <= 0) throw new ArgumentOutOfRangeException(LocalizedStrings.StringTable.GetString1028());
        _channels.Add(new ChannelDescriptor(name, dimension, order));
        return new KrillMomentChannelHandle(_channels.Count - 1);
    }
    public void Begin(int clusterCount)
    {
        if (clusterCount < 0) throw new ArgumentOutOfRangeException(LocalizedStrings.StringTable.GetString1029());
        if (!_descriptorsSealed)
        {
            // Example: a 3-dimensional second-moment channel followed by a 3-dimensional mean
            // channel gives mean offset 0, then second offset 3 with 3*4/2 = 6 entries, then the
            // second channel's mean at 9. That makes 12 doubles per cluster, so cluster 2's
            // second-channel mean starts at 2*12+9 = 33.
            int componentsPerCluster = 0;
            foreach (ChannelDescriptor channel in _channels)
            {
                channel.SetMeanOffset(componentsPerCluster);
                componentsPerCluster += channel.Dimension;
                if (channel.Order == KrillMomentOrder.SecondMoment)
                {
                    channel.SetSecondMomentOffset(componentsPerCluster);
                    componentsPerCluster += channel.Dimension * (channel.Dimension + 1) / 2;
                }
            }
            _componentsPerCluster = componentsPerCluster;
            _descriptorsSealed = true;
        }
        _clusterCount = clusterCount;
        long valueCount = (long)clusterCount * _componentsPerCluster;
        // Buffers only grow. When a buffer is already large enough, only the prefix used by this
        // clusterCount is zeroed, and anything beyond it is left untouched.
        if (_values.Length < valueCount) _values = new double[valueCount];
        else
        {
            Array.Clear(_values, 0, (int)valueCount);
        }

        if (_weights.Length < clusterCount) _weights = new double[clusterCount];
        else
        {
            Array.Clear(_weights, 0, clusterCount);
        }
    }
    public int ClusterCount => _clusterCount;
    public void AddWeight(int clusterId, double weight) => _weights[clusterId] += weight;
    /// <summary>
    /// Adds weight times each coordinate to three consecutive components at the channel's mean
    /// offset. Unlike AddMeanN, it does not check the channel's dimension.
    /// </summary>
    public void AddMean3(KrillMomentChannelHandle handle, int clusterId, double weight, double x, double y, double z)
    {
        ChannelDescriptor channel = _channels[handle.Index];
        int offset = clusterId * _componentsPerCluster + channel.MeanOffset;
        _values[offset] += weight * x;
        _values[offset + 1] += weight * y;
        _values[offset + 2] += weight * z;
    }
    public void AddMeanN(KrillMomentChannelHandle handle, int clusterId, double weight, ReadOnlySpan<double> values)
    {
        ChannelDescriptor channel = _channels[handle.Index];
        if (values.Length != channel.Dimension) throw new ArgumentException(LocalizedStrings.StringTable.GetString1030() + channel.Name + LocalizedStrings.StringTable.GetString1031() + channel.Dimension + LocalizedStrings.StringTable.CachedString153() + values.Length + LocalizedStrings.StringTable.GetString1032());
        int offset = clusterId * _componentsPerCluster + channel.MeanOffset;
        for (int component = 0; component < values.Length; component++)
            _values[offset + component] += weight * values[component];
    }
    /// <summary>
    /// Expects the six upper-triangle terms of the value's outer product, in row order. Adding them
    /// with the same weight used for AddMean3 lets GetCentralSecondMoment3 recover the covariance.
    /// </summary>
    public void AddSecondMoment3(KrillMomentChannelHandle handle, int clusterId, double weight, double m00, double m01, double m02, double m11, double m12, double m22)
    {
        ChannelDescriptor channel = _channels[handle.Index];
        int offset = clusterId * _componentsPerCluster + channel.SecondMomentOffset;
        _values[offset] += weight * m00;
        _values[offset + 1] += weight * m01;
        _values[offset + 2] += weight * m02;
        _values[offset + 3] += weight * m11;
        _values[offset + 4] += weight * m12;
        _values[offset + 5] += weight * m22;
    }
    public double GetWeight(int clusterId) => _weights[clusterId];
    public void GetMean3(KrillMomentChannelHandle handle, int clusterId, out double x, out double y, out double z)
    {
        ChannelDescriptor channel = _channels[handle.Index];
        double weight = _weights[clusterId];
        // When a cluster's weight is zero or less the scale is 1, so the raw sums are returned;
        // these are zeros if nothing was added.
        double scale = weight > 0 ? 1.0 / weight : 1.0;
        int offset = clusterId * _componentsPerCluster + channel.MeanOffset;
        x = _values[offset] * scale; y = _values[offset + 1] * scale; z = _values[offset + 2] * scale;
    }
    public void GetMeanN(KrillMomentChannelHandle handle, int clusterId, Span<double> destination)
    {
        ChannelDescriptor channel = _channels[handle.Index];
        if (destination.Length != channel.Dimension) throw new ArgumentException(LocalizedStrings.StringTable.GetString1030() + channel.Name + LocalizedStrings.StringTable.GetString1031() + channel.Dimension + LocalizedStrings.StringTable.CachedString153() + destination.Length + LocalizedStrings.StringTable.GetString1033());
        double weight = _weights[clusterId];
        double scale = weight > 0 ? 1.0 / weight : 1.0;
        int offset = clusterId * _componentsPerCluster + channel.MeanOffset;
        for (int component = 0; component < destination.Length; component++) destination[component] = _values[offset + component] * scale;
    }
    /// <summary>
    /// Computes E[v v^T] - mean mean^T, dividing by the same weight. Example: weight-1 points at x
    /// = 0 and 2 give a second-moment sum of 4 and a weight of 2, so E = 2, the mean is 1 and m00 =
    /// 1.
    /// </summary>
    public void GetCentralSecondMoment3(KrillMomentChannelHandle handle, int clusterId, out double m00, out double m01, out double m02, out double m11, out double m12, out double m22)
    {
        ChannelDescriptor channel = _channels[handle.Index];
        double weight = _weights[clusterId];
        double scale = weight > 0 ? 1.0 / weight : 1.0;
        int offset = clusterId * _componentsPerCluster + channel.SecondMomentOffset;
        GetMean3(handle, clusterId, out double mx, out double my, out double mz);
        m00 = _values[offset] * scale - mx * mx;
        m01 = _values[offset + 1] * scale - mx * my;
        m02 = _values[offset + 2] * scale - mx * mz;
        m11 = _values[offset + 3] * scale - my * my;
        m12 = _values[offset + 4] * scale - my * mz;
        m22 = _values[offset + 5] * scale - mz * mz;
    }
    private sealed class ChannelDescriptor
    {
        private readonly string _name;
        private readonly int _dimension;
        private readonly KrillMomentOrder _order;
        private int _offset;
        /// <summary>
        /// Stays -1 unless Begin assigns an offset, which it does only for SecondMoment channels.
        /// </summary>
        private int _secondOffset = -1;
        public ChannelDescriptor(string name, int dimension, KrillMomentOrder order)
        {
            _name = name;
            _dimension = dimension;
            _order = order;
        }
        public string Name => _name;
        public int Dimension => _dimension;
        public KrillMomentOrder Order => _order;
        public int MeanOffset => _offset;
        public void SetMeanOffset(int offset) => _offset = offset;
        public int SecondMomentOffset => _secondOffset;
        public void SetSecondMomentOffset(int offset) => _secondOffset = offset;
    }
}
