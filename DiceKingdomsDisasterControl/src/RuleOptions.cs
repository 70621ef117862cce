/*
 * Enumerations for rule presets, meteor targeting and excess-skull handling, stored in the config
 * and sent with rules.
 */
namespace DiceKingdoms.DisasterControl;

public enum Preset { Vanilla, Balanced, Peaceful, Chaos, Custom }
public enum MeteorTargeting { VanillaTargeting, ProtectCastle, SaferTargeting }
public enum ExcessSkullMode { Vanilla, SingleMeteor, CyclicDisasters, NoExcessMeteors }
