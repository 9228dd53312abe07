#version 450
// Copies the depth attachment (binding 0) into an R32F colour target for FSR.
layout(location = 0) in vec2 uv;
layout(location = 0) out float outDepth;
layout(set = 0, binding = 0) uniform sampler2D depthTex;

void main() {
    outDepth = texelFetch(depthTex, ivec2(gl_FragCoord.xy), 0).r;
}
