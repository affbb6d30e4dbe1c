// Flames, sparks and glows of the campfires (Campfire.cs). Additive and unlit; no fog, so a fire
// shows through the forest's fog as a point of light.
Shader "Custom/FireAdditiveNoFog"
{
    Properties
    {
        [HDR] _Color ("Color", Color) = (1, 1, 1, 1)
        _Softness ("Edge Softness", Float) = 1.5
    }
    SubShader
    {
        Tags { "RenderType" = "Transparent" "Queue" = "Transparent" "RenderPipeline" = "UniversalPipeline" "IgnoreProjector" = "True" }

        Pass
        {
            // Adding light never darkens what is behind, so the draw order of the particles does not matter.
            Blend One One
            ZWrite Off
            // Billboards and the far glow quad are seen from either side.
            Cull Off

            HLSLPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "Packages/com.unity.render-pipelines.universal/ShaderLibrary/Core.hlsl"

            CBUFFER_START(UnityPerMaterial)
                half4 _Color;
                half _Softness;
            CBUFFER_END

            struct Attributes
            {
                float4 positionOS : POSITION;
                half4 color : COLOR;
                float2 uv : TEXCOORD0;
            };

            struct Varyings
            {
                float4 positionCS : SV_POSITION;
                half4 color : COLOR;
                float2 uv : TEXCOORD0;
            };

            Varyings vert(Attributes input)
            {
                Varyings output;
                output.positionCS = TransformObjectToHClip(input.positionOS.xyz);
                // The particle system's colour over lifetime arrives as the vertex colour.
                output.color = input.color;
                output.uv = input.uv;
                return output;
            }

            half4 frag(Varyings input) : SV_Target
            {
                // 0 at the centre of the quad, 1 at the middle of its edges.
                float r = length(input.uv * 2.0 - 1.0);
                // No texture: a round spot. Softness is the falloff's exponent, so a higher value
                // fades sooner from the centre: halfway out, 1.2 leaves 0.44 of the light, 2.5 only 0.18.
                half spot = pow(saturate(1.0 - r), _Softness);
                half4 color = _Color * input.color;
                // Alpha (the particles' fade) scales the light added. No MixFog: URP fogs only
                // shaders that ask for it.
                return half4(color.rgb * (color.a * spot), 0);
            }
            ENDHLSL
        }
    }
}
