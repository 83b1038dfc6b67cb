/*
 * Holds a static text font resource with per-texture ranges and indices plus a translate for the
 * first character, and builds one multi-draw batch per texture index when these are set.
 * ResourceInformation reports the text-font category, adds a GPU memory flag based on the
 * generator's pool, and takes a name from the parameter set when it supplies one.
 * SetTexRangesAndIndices reads Geometry.Handle, so Geometry must be set before it is called with a
 * non-empty index array.
 */
using System.ComponentModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using SlimDX;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Fonts
{
    [Description("Static Texture Font")]
    public class VResStaticFont : VResPrimitive
    {
        private int[] texRanges;
        private int[] texIndices;

        // Multidraw stuff
        public MultiDrawPara multiDrawPara;
        public MultiDrawBatch[] multiDrawBatches;

        // Translate
        Vector3 firstVCharTranslate;

        public override ResourceInfo ResourceInformation
        {
            get
            {
                string plateName = null;
                if (ParameterSet is IResourcePSName)
                {
                    plateName = ((IResourcePSName)ParameterSet).GetResourcePSName();
                }
                
                ResourceCategories cat = ResourceCategories.TextFont;
                if (Generator != null)
                {
                    // Managed is matched exactly first; otherwise only the Video flag is tested,
                    // and any other pool adds no GPU flag.
                    if (Generator.ResourceMemoryPool == MemoryPools.Managed)
                        cat |= ResourceCategories.GPUMemManaged;
                    else if (Generator.ResourceMemoryPool.HasFlag(MemoryPools.Video))
                        cat |= ResourceCategories.GPUMemDefault;
                }
                return new ResourceInfo(cat, plateName);
            }
        }

        public int[] TexRanges
        {
            get { return texRanges; }
        }

        public int[] TexIndices
        {
            get { return texIndices; }
        }

        public Vector3 FirstVCharTranslate
        {
            get { return firstVCharTranslate; }
        }

        public void SetTexRangesAndIndices(int[] texRanges, int[] texIndices, Vector3 firsttrans)
        {
            this.texRanges = texRanges;
            this.texIndices = texIndices;
            this.firstVCharTranslate = firsttrans;

            // The batch count follows texIndices alone; null gives zero batches and BatchCount 0,
            // and texRanges is not checked against it.
            int textureCount = texIndices != null ? texIndices.Length : 0;

            // Setup Multi Draw
            multiDrawBatches = new MultiDrawBatch[textureCount];
            for (int i = 0; i < textureCount; i++)
            {
                ref MultiDrawBatch bat = ref multiDrawBatches[i];
                bat.GeometryHandle = this.Geometry.Handle;
                // Batch i draws one item from subset i and instance i, so three indices give the
                // pairs (0,0), (1,1) and (2,2).
                multiDrawBatches[i].FirstSubset = i;
                multiDrawBatches[i].FirstInstance = i;
                multiDrawBatches[i].Count = 1;
                multiDrawBatches[i].Texture = 0;
            }
            multiDrawPara.BatchCount = textureCount;
            multiDrawPara.InstanceGeometry = 0;
            multiDrawPara.TextureSlot = -1;
            multiDrawPara.Format = VertexFormat._1TNF;
        }

        public VResStaticFont(VResourceManager resManager, VDevice device) : base(resManager, device) { }
    }
}
