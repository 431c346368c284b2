/// <summary>
/// Animation states numbered in banded gaps, with unassigned members continuing from the previous
/// value, e.g. idle_soft is 5, jump_up 16 and melee_jump_kill 65. Where a band runs right up to the
/// next explicit value, adding a member creates a duplicate number: one more after melee_jump_kill
/// would share 66 with ranged_attack.
/// </summary>
public enum AnimationTag
{
	none = 0,

	appear = 2,
	idle_weird = 4,
	idle_soft,
	idle_hard,
	lost,
	won,

	move = 10,
	charge = 12,
	turbo,

	jump_begin = 15,
	jump_up,
	jump_down,

	fly = 20,

	fall = 23,
	land_soft = 25,
	land_hard = 27,

	hang = 30,

	ladder = 35,

	hit = 40,

	stun = 45,
	recover = 48,

	death = 50,
	aware = 53,

	parry_loop = 55,
	parry_receive,
	parry_once,
	parry_attack,

	melee_attack = 61,
	melee_stun = 63,
	melee_shove,
	melee_jump_kill,

	ranged_attack = 66,

	rage_aware = 70,
	rage_attack = 75,

	dodge = 80,

	aim = 90,
	aim_180 = 92,
	reload = 95,

	customized = 100,

	sing = 140,

	sheathe = 150,
	unsheathe = 155,

	dance = 160,
	taunt,
	social,

	perk = 165,
	perk_unstoppable,

	sleep_begin = 170,
	sleeping,
	waking_up,

	carrying = 175,

	grabbing_transition = 180,
	grabbing_holding = 182,

	suicide = 185,

	teleport = 190,

	toss = 200,

	idle_berserk = 210,

	morph = 220,
}
