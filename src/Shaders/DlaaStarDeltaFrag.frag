#version 450
// Star delta. In: 0 = tonemapped scene with stars, 1 = tonemapped scene without stars, uv.
// Out: signed difference (RGBA16F), added back by the final copy.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 outDelta;
layout(set = 0, binding = 0) uniform sampler2D withStars;
layout(set = 0, binding = 1) uniform sampler2D withoutStars;

void main() {
    outDelta = vec4(textureLod(withStars, uv, 0.0).rgb - textureLod(withoutStars, uv, 0.0).rgb, 0.0);
}
