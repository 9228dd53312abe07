#version 450
// Adds the star layer to the HDR scene. In: 0 = HDR scene, 1 = stars (RGBA16F), uv.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 outColor;
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(set = 0, binding = 1) uniform sampler2D stars;

void main() {
    vec4 c = textureLod(scene, uv, 0.0);
    outColor = vec4(c.rgb + textureLod(stars, uv, 0.0).rgb, c.a);
}
