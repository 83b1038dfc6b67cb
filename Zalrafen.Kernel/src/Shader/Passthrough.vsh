// The plainest vertex shader for every vertex shader source the kernel's nodes and broadcast boards read by name:
// position and first texture coordinate passed on unchanged. The renderer is a stand-in that compiles nothing.
struct VS_OUTPUT
{
    float4 Position : POSITION;
    float2 TexCoord : TEXCOORD0;
};

VS_OUTPUT main(float4 position : POSITION, float2 texCoord : TEXCOORD0)
{
    VS_OUTPUT output;
    output.Position = position;
    output.TexCoord = texCoord;
    return output;
}
