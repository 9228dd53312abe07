#version 450
// FXAA 3.11-style quality pass (short 5-step search). In: binding 0 = LDR scene, uv;
// push FxaaData { RtMetrics = w, h, 1/w, 1/h }.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 outColor;
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(push_constant) uniform FxaaData { vec4 RtMetrics; } pc;

float luma(vec2 p) { return dot(textureLod(scene, p, 0.0).rgb, vec3(0.299, 0.587, 0.114)); }

void main() {
    vec2 rcp = pc.RtMetrics.zw;
    vec4 rgbM = textureLod(scene, uv, 0.0);
    float lumaM = dot(rgbM.rgb, vec3(0.299, 0.587, 0.114));
    float lumaN = luma(uv + vec2(0, -1) * rcp), lumaS = luma(uv + vec2(0, 1) * rcp);
    float lumaW = luma(uv + vec2(-1, 0) * rcp), lumaE = luma(uv + vec2(1, 0) * rcp);
    float maxL = max(max(max(lumaN, lumaS), max(lumaW, lumaE)), lumaM);
    float minL = min(min(min(lumaN, lumaS), min(lumaW, lumaE)), lumaM);
    float range = maxL - minL;
    if (range < max(0.0312, maxL * 0.166)) { outColor = rgbM; return; }

    float lumaNW = luma(uv + vec2(-1, -1) * rcp), lumaNE = luma(uv + vec2(1, -1) * rcp);
    float lumaSW = luma(uv + vec2(-1, 1) * rcp), lumaSE = luma(uv + vec2(1, 1) * rcp);
    float edgeVert = abs(lumaNW + lumaNE - 2.0 * lumaN) + 2.0 * abs(lumaW + lumaE - 2.0 * lumaM) + abs(lumaSW + lumaSE - 2.0 * lumaS);
    float edgeHorz = abs(lumaNW + lumaSW - 2.0 * lumaW) + 2.0 * abs(lumaN + lumaS - 2.0 * lumaM) + abs(lumaNE + lumaSE - 2.0 * lumaE);
    bool horzSpan = edgeHorz >= edgeVert;
    float subpixA = 2.0 * (lumaN + lumaS + lumaW + lumaE) + lumaNW + lumaNE + lumaSW + lumaSE;
    if (!horzSpan) { lumaN = lumaW; lumaS = lumaE; }
    float lengthSign = horzSpan ? rcp.y : rcp.x;
    float gradientN = lumaN - lumaM, gradientS = lumaS - lumaM;
    bool pairN = abs(gradientN) >= abs(gradientS);
    float gradientScaled = max(abs(gradientN), abs(gradientS)) * 0.25;
    if (pairN) lengthSign = -lengthSign;
    float lumaNN = (pairN ? lumaN : lumaS) + lumaM;
    float subpixC = clamp(abs(subpixA / 12.0 - lumaM) / range, 0.0, 1.0);

    vec2 posB = uv;
    vec2 offNP = horzSpan ? vec2(rcp.x, 0.0) : vec2(0.0, rcp.y);
    if (horzSpan) posB.y += lengthSign * 0.5; else posB.x += lengthSign * 0.5;
    const float steps[5] = float[](1.0, 1.5, 2.0, 4.0, 12.0);
    vec2 posN = posB - offNP * steps[0], posP = posB + offNP * steps[0];
    float lumaEndN = luma(posN) - lumaNN * 0.5, lumaEndP = luma(posP) - lumaNN * 0.5;
    bool doneN = abs(lumaEndN) >= gradientScaled, doneP = abs(lumaEndP) >= gradientScaled;
    for (int i = 1; i < 5 && !(doneN && doneP); i++) {
        if (!doneN) { posN -= offNP * steps[i]; lumaEndN = luma(posN) - lumaNN * 0.5; doneN = abs(lumaEndN) >= gradientScaled; }
        if (!doneP) { posP += offNP * steps[i]; lumaEndP = luma(posP) - lumaNN * 0.5; doneP = abs(lumaEndP) >= gradientScaled; }
    }

    float dstN = horzSpan ? uv.x - posN.x : uv.y - posN.y;
    float dstP = horzSpan ? posP.x - uv.x : posP.y - uv.y;
    bool lumaMLTZero = lumaM - lumaNN * 0.5 < 0.0;
    bool goodSpan = dstN < dstP ? (lumaEndN < 0.0) != lumaMLTZero : (lumaEndP < 0.0) != lumaMLTZero;
    float pixelOffset = goodSpan ? 0.5 - min(dstN, dstP) / (dstN + dstP) : 0.0;
    float subpixF = (3.0 - 2.0 * subpixC) * subpixC * subpixC;
    float offset = max(pixelOffset, subpixF * subpixF * 0.75);
    vec2 posM = uv;
    if (horzSpan) posM.y += offset * lengthSign; else posM.x += offset * lengthSign;
    outColor = vec4(textureLod(scene, posM, 0.0).rgb, rgbM.a);
}
