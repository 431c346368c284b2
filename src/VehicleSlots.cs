/*
 * Four vehicle slot fields, gathered by CSlots.ToArray through reflection.
 */
using UnityEngine;

public class VehicleSlots : CSlots {
	public SlotType frontWheels;
	public SlotType rearWheels;
	public SlotType seat;
	public SlotType motor;
}
