/*
 * Contract for one method that both reads and writes through a MemoryStream, with the write flag
 * choosing the direction.
 */
using UnityEngine;
using System.IO;


public interface CustomizerSerializable
{
	void OnSerializeCustomizer (MemoryStream ms, bool write);
}
