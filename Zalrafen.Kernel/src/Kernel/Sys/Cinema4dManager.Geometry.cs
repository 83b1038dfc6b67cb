using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Sys
{
    public partial class Cinema4dManager
    {
        /// <summary>Keeps a received mesh in place of the object's last one; the next update pass loads it.</summary>
        private void ProcessGeometryReceived(SourceGeometry receivedGeometry)
        {
            geometriesReceived[receivedGeometry.ID] = receivedGeometry;

            if (!zalrafenTagDictionary.ContainsKey(receivedGeometry.ID))
                zalrafenTagDictionary[receivedGeometry.ID] = receivedGeometry.ID.ToString();

            updateGeometryDictionary[receivedGeometry.ID] = true;
        }

        private partial class Cinema4dRawModule
        {
            /// <summary>
            /// A mesh message: the object's guid (16 bytes), the vertex count and the index count
            /// (ints), then per vertex position, normal and texture coordinate (8 floats), then the
            /// indices (ints). Null when the sizes don't fit the message.
            /// </summary>
            private unsafe SourceGeometry ReadGeometry(ArraySegment<byte> buffer)
            {
                const int headerSize = 16 + 2 * sizeof(int);
                if (buffer.Count < headerSize)
                    return null;

                try
                {
                    fixed (byte* dat = buffer.Array)
                    {
                        var ptr = dat + buffer.Offset;
                        var guid = new Guid(buffer.Take(16).ToArray());
                        ptr += 16;
                        int vertexCount = *(int*)ptr; ptr += sizeof(int);
                        int indexCount = *(int*)ptr; ptr += sizeof(int);

                        if (vertexCount < 0 || indexCount < 0)
                            return null;
                        long size = headerSize + (long)vertexCount * 8 * sizeof(float) + (long)indexCount * sizeof(int);
                        if (size > buffer.Count)
                            return null;

                        var geo = new SourceGeometry
                        {
                            ID = guid,
                            Positions = new Vector3[vertexCount],
                            Normals = new Vector3[vertexCount],
                            UVs = new Vector2[vertexCount],
                            Indices = new int[indexCount],
                        };

                        var f = (float*)ptr;
                        for (int i = 0; i < vertexCount; i++)
                        {
                            geo.Positions[i].x = *f++; geo.Positions[i].y = *f++; geo.Positions[i].z = *f++;
                            geo.Normals[i].x = *f++; geo.Normals[i].y = *f++; geo.Normals[i].z = *f++;
                            geo.UVs[i].x = *f++; geo.UVs[i].y = *f++;
                        }
                        var ix = (int*)f;
                        for (int i = 0; i < indexCount; i++)
                            geo.Indices[i] = *ix++;

                        return geo;
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// The keyframes that follow a transformation or a camera: <paramref name="length"/>
            /// floats holding, per channel, its target and its key count, then per key the
            /// interpolation, position, left and right tangent (time, value) and value. No data
            /// leaves the channels null.
            /// </summary>
            private unsafe void GetAnimationData(float* data, int length, ref List<SourceAnimationChannel> channels)
            {
                if (data == null || length <= 0)
                    return;

                channels = new List<SourceAnimationChannel>();
                var end = data + length;
                while (data + 2 <= end)
                {
                    var channel = new SourceAnimationChannel
                    {
                        Target = (SourceAnimationChannel.BindTarget)(int)*data++,
                        Keys = new List<SourceAnimationChannel.Key>(),
                    };
                    int keys = (int)*data++;
                    for (int k = 0; k < keys && data + 7 <= end; k++)
                    {
                        channel.Keys.Add(new SourceAnimationChannel.Key
                        {
                            Interpolation = (SplineInterpolationMode)(int)*data++,
                            Pos = *data++,
                            TanLT = *data++,
                            TanLV = *data++,
                            TanRT = *data++,
                            TanRV = *data++,
                            Value = *data++,
                        });
                    }
                    channels.Add(channel);
                }
            }
        }
    }
}
