/*
 * Encryption choices, from NoEncryption (the default 0) to FullEncryption.
 */
using UnityEngine;


public enum EncryptionType
{
	NoEncryption,
	Base64,
	ClientOnly,
	ServerOnly,
	FullEncryption
}
