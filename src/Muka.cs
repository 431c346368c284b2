using UnityEngine;

//works for all other muka, just get subtypes if needed
public class Muka : Enemy {
	
}
