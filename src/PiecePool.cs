using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Keeps 32 inactive piece objects made from a prototype. Obtain takes the last one and activates
/// it; Free deactivates an object and returns it to the pool.
/// </summary>
public class PiecePool {
	List<GameObject> pools;
	
	public PiecePool(GameObject piecePrototype)
	{
		pools = new List<GameObject>(32);
		for(int i = 0; i < 32; i++)
		{
			GameObject obj = GameObject.Instantiate(piecePrototype);
			Free(obj);
		}
	}
	
	public GameObject Obtain()
	{
		// An empty pool has no index Count-1, so the List throws ArgumentOutOfRangeException.
		GameObject obj = pools[pools.Count-1];
		pools.RemoveAt(pools.Count-1);
		obj.SetActive(true);
		return obj;
	}
	
	public void Free(GameObject piece)
	{
		piece.SetActive(false);
		pools.Add(piece);
	}
	
	public void Free(Piece piece)
	{
		piece.gameObject.SetActive(false);
		pools.Add(piece.gameObject);
	}
	
	public void UpdateSize(float ratio)
	{
		foreach(GameObject obj in pools)
		{
			UISprite sprite = obj.GetComponent<UISprite>();
			// Only pooled objects are scaled, and the int cast truncates: width 101 at ratio 0.5
			// becomes 50.
			sprite.width = (int)(sprite.width * ratio);
			sprite.height = (int)(sprite.height * ratio);
		}
	}
}
