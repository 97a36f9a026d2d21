// Near-only blur for the iron sight: an image effect for Unity 5.6's built-in pipeline. Pixels nearer than
// _BlurEnd are blurred, with a soft edge _Transition wide ending there; farther pixels stay unchanged.
Shader "Hidden/IronSightBlurr/NearOnly"
{
    Properties
    {
        _MainTex ("Source", 2D) = "white" {}
        _BlurEnd ("Blur distance (m)", Float) = 0.25
        _Transition ("Transition width (m)", Float) = 0.025
        _Radius ("Blur radius (pixels)", Range(0, 32)) = 10
        _VisualizeNear ("Tint near pixels red", Float) = 0
        _DebugView ("Debug view", Float) = 0
        _IronSightRevision ("Revision", Float) = 104
    }
    SubShader
    {
        ZTest Always Cull Off ZWrite Off
        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #pragma target 3.0
            #include "UnityCG.cginc"

            sampler2D _MainTex;
            float4 _MainTex_TexelSize;
            half4 _MainTex_ST;
            UNITY_DECLARE_DEPTH_TEXTURE(_CameraDepthTexture);
            float _BlurEnd, _Transition, _Radius, _VisualizeNear, _DebugView;

            float EyeDepth(float2 uv)
            {
                return LinearEyeDepth(SAMPLE_DEPTH_TEXTURE(_CameraDepthTexture, uv));
            }

            // 1 up to _BlurEnd - _Transition, falling to 0 at _BlurEnd.
            float NearWeight(float2 uv)
            {
                return saturate((_BlurEnd - EyeDepth(uv)) / _Transition);
            }

            fixed4 frag(v2f_img i) : SV_Target
            {
                float2 uv = UnityStereoScreenSpaceUVAdjust(i.uv, _MainTex_ST);
                fixed4 color = tex2D(_MainTex, uv);
                float own = NearWeight(uv);
                // Near-weighted taps on a disc of _Radius pixels: far pixels beside the foreground take in
                // its blurred colour too, so the blur spreads over the silhouette.
                float3 sum = 0;
                float total = 0;
                [unroll]
                for (int tap = 0; tap < 24; tap++)
                {
                    float angle = tap * 2.39996;
                    float2 offset = float2(cos(angle), sin(angle)) * sqrt((tap + 0.5) / 24.0) * _Radius * _MainTex_TexelSize.xy;
                    float weight = NearWeight(uv + offset);
                    sum += tex2D(_MainTex, uv + offset).rgb * weight;
                    total += weight;
                }
                if (total > 0) color.rgb = lerp(color.rgb, sum / total, max(own, total / 24.0));
                if (_VisualizeNear > 0.5) color.rgb = lerp(color.rgb, fixed3(1, 0, 0), own * 0.6);
                if (_DebugView > 0.5 && _DebugView < 1.5) color.rgb = lerp(color.rgb, fixed3(0, 1, 0), 0.5);
                if (_DebugView > 1.5) color.rgb = saturate(EyeDepth(uv));
                return color;
            }
            ENDCG
        }
    }
    Fallback Off
}
