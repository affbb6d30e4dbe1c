// Test mode's X-ray marker of a pursuer (Chaser.cs): flat unlit _Color drawn over everything, so
// the pursuer is seen through trees and fog.
Shader "Custom/ChaserXRay"
{
    Properties
    {
        [HDR] _Color ("Color", Color) = (1, 0, 0, 1)
    }
    SubShader
    {
        // Overlay queue: drawn after the scene and its transparent objects.
        Tags { "RenderType" = "Transparent" "Queue" = "Overlay" "RenderPipeline" = "UniversalPipeline" "IgnoreProjector" = "True" }

        Pass
        {
            // Depth is neither tested nor written: nothing hides the marker, and it hides nothing
            // drawn later.
            ZTest Always
            ZWrite Off

            HLSLPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "Packages/com.unity.render-pipelines.universal/ShaderLibrary/Core.hlsl"

            CBUFFER_START(UnityPerMaterial)
                half4 _Color;
            CBUFFER_END

            struct Attributes
            {
                float4 positionOS : POSITION;
            };

            struct Varyings
            {
                float4 positionCS : SV_POSITION;
            };

            Varyings vert(Attributes input)
            {
                Varyings output;
                output.positionCS = TransformObjectToHClip(input.positionOS.xyz);
                return output;
            }

            half4 frag(Varyings input) : SV_Target
            {
                // No MixFog, so the fog does not hide it either.
                return _Color;
            }
            ENDHLSL
        }
    }
}
