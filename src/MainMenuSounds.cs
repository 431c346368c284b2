using UnityEngine;

/// <summary>
/// Sound bank of the main menu. Its presence marks a resource as part of the main menu
/// (Exportable.AutoSetUsageFlags).
/// </summary>
[AddComponentMenu("Audio/MainMenuSounds")]
public class MainMenuSounds : MonoBehaviour
{
}
