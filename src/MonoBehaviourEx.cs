/*
 * Turns Unity's built-in network messages into virtual "Ex" methods that take wrapper types, so
 * subclasses override those methods instead. It also tracks two pieces of state. One is whether a
 * serialize pass has run. The other is whether the object belongs to the local side, which
 * OnInstantiate sets or the first read of isMine computes from Net.IsMine.
 */
using System;

using UnityEngine;
using Object = UnityEngine.Object;

public class MonoBehaviourEx : MonoBehaviour
{
	protected bool _isSynchronized = false;

	protected bool isSynchronized
	{
		// Counts as synchronized whenever networking is inactive, so offline code never waits for
		// a serialize pass.
		get { return _isSynchronized || !NetworkEx.isClientOrServer; }
	}

	public void OnSerializeNetworkView(BitStream stream, NetworkMessageInfo info)
	{
		OnSerializeNetworkViewEx_Internal(new BitStreamEx(stream), new NetworkMessageInfoEx(info));
	}

	public void OnSerializeNetworkViewEx_Internal(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		OnSerializeNetworkViewEx(stream, info);
		// Set only after the override returns, so an override that throws leaves the flag unset.
		_isSynchronized = true;
	}

	public virtual void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{

	}

	public void OnPlayerConnected(NetworkPlayer player)
	{
		OnPlayerConnectedEx(new NetworkPlayerEx(player));
	}

	public virtual void OnPlayerConnectedEx(NetworkPlayerEx player)
	{

	}

	public void OnPlayerDisconnected(NetworkPlayer player)
	{
		OnPlayerDisconnectedEx(new NetworkPlayerEx(player));
	}

	public virtual void OnPlayerDisconnectedEx(NetworkPlayerEx player)
	{

	}

	public void OnServerInitialized()
	{
		OnServerInitializedEx();
	}

	public virtual void OnServerInitializedEx()
	{

	}

	public void OnConnectedToServer()
	{
		OnConnectedToServerEx();
	}

	public virtual void OnConnectedToServerEx()
	{

	}

	public virtual void OnBecomeServerEx()
	{

	}

	public void OnDisconnectedFromServer()
	{
		OnDisconnectedFromServerEx();
	}

	public virtual void OnDisconnectedFromServerEx()
	{

	}

	public void OnFailedToConnect(NetworkConnectionError error)
	{
		OnFailedToConnectEx(error);
	}

	public virtual void OnFailedToConnectEx(NetworkConnectionError error)
	{

	}

	/// <summary>
	/// Defaults to true until OnInstantiate or IsMineUpdate runs; _isMineUpdated records that one
	/// of them has.
	/// </summary>
	bool _isMine = true;
	bool _isMineUpdated = false;

	/// <summary>
	/// Gets a value indicating whether this instance is mine.
	/// </summary>
	public bool isMine
	{
		get
		{
			if (!_isMineUpdated)
			{
				//NOTE: For some reason we get OnInstantiate called after isMine. Probably order of (de)serialize network messages.
				//				Without this check OnInstantiate will be called before usage of isMine
				if (GetComponent<CResource>() == null)
					DebugEx.LogWarning("Invoking IsMine before OnInstantiate. " + name, this);

				// The result is cached, so later reads skip Net.IsMine unless OnInstantiate or
				// UpdateIsMine overwrites it.
				IsMineUpdate();
			}

			return _isMine;
		}
	}

	public virtual void OnInstantiate(bool mine)
	{
		_isMine = mine;
		_isMineUpdated = true;
	}

	protected void IsMineUpdate()
	{
		_isMine = Net.IsMine(this.gameObject);
		_isMineUpdated = true;
	}

	public static void UpdateIsMine(GameObject go)
	{
		// Passing true includes inactive children, so every MonoBehaviourEx under go recomputes
		// its cached value.
		foreach (MonoBehaviourEx monoBehaviourEx in go.GetComponentsInChildren<MonoBehaviourEx>(true))
		{
			monoBehaviourEx.IsMineUpdate();
		}
	}
}
