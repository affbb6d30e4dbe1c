// The ring round a safe zone (SafeZoneGlow.cs), drawn on a 1 m quad lying on the ground: a faint
// filled disc out to _EdgeRadius and a brighter rim at its edge. Additive, so it only adds light.
Shader "Custom/SafeZoneGlow"
{
    Properties
    {
        [HDR] _Color ("Color", Color) = (1, 0.5, 0.15, 1)
        _Fill ("Fill (part of the rim's brightness)", Range(0, 1)) = 0.25
        _RimWidth ("Rim Width (part of the radius)", Range(0.005, 0.5)) = 0.06
        _EdgeRadius ("Edge Radius (part of the half-width)", Range(0, 1)) = 0.9
    }
    SubShader
    {
        Tags { "RenderType" = "Transparent" "Queue" = "Transparent" "RenderPipeline" = "UniversalPipeline" "IgnoreProjector" = "True" }

        Pass
        {
            Blend One One
            ZWrite Off
            Cull Off

            HLSLPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "Packages/com.unity.render-pipelines.universal/ShaderLibrary/Core.hlsl"

            CBUFFER_START(UnityPerMaterial)
                half4 _Color;
                half _Fill;
                half _RimWidth;
                half _EdgeRadius;
            CBUFFER_END

            struct Attributes
            {
                float4 positionOS : POSITION;
                float2 uv : TEXCOORD0;
            };

            struct Varyings
            {
                float4 positionCS : SV_POSITION;
                float2 uv : TEXCOORD0;
            };

            Varyings vert(Attributes input)
            {
                Varyings output;
                output.positionCS = TransformObjectToHClip(input.positionOS.xyz);
                output.uv = input.uv;
                return output;
            }

            half4 frag(Varyings input) : SV_Target
            {
                // 0 at the centre of the quad, 1 at the middle of its edges.
                float r = length(input.uv * 2.0 - 1.0);
                // One pixel's change in r, to smooth the two edges instead of stepping them.
                float aa = fwidth(r);
                half inside = 1.0 - smoothstep(_EdgeRadius - aa, _EdgeRadius + aa, r);
                // The rim is a share of the radius: 0.06 x 0.9 = 0.054, from r = 0.846 to 0.9.
                float rimStart = _EdgeRadius * (1.0 - _RimWidth);
                half rim = smoothstep(rimStart - aa, rimStart + aa, r);
                return half4(_Color.rgb * (lerp(_Fill, 1.0, rim) * inside), 0);
            }
            ENDHLSL
        }
    }
}
