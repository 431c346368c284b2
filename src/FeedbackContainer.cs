using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;

public class FeedbackContainer
{
	private ArrayList items; //массив элементов обратной связи
	private int itemWidth; //ширина элемента
	private int itemHeight; //высота элемента
	private int itemSpacing; //отступ между элементами
	private Vector2 firstItemPosition; //координаты первого элемента
	private Vector2 velocity; //скорость анимации
	private Vector2 direction; //направление анимации		
		
	public FeedbackContainer(int itemWidth, int itemHeight, int itemSpacing, Vector2 firstItemPosition, Vector2 velocity, Vector2 direction)
	{		
		this.items = new ArrayList();
		
		this.itemWidth = itemWidth;
		this.itemHeight = itemHeight;
		this.itemSpacing = itemSpacing;
		this.firstItemPosition = firstItemPosition;
		this.velocity = velocity;
		this.direction = direction;
	}
	
	/// <summary>
	/// Содержит координаты первого элемента списка.
	/// </summary>
	public Vector2 FirstItemPosition
	{
		get
		{
			return firstItemPosition;
		}
		set
		{
			if (value.x != this.firstItemPosition.x || value.y != this.firstItemPosition.y)
			{
				Vector2 oldPos = this.firstItemPosition;
				this.firstItemPosition = value;
				UpdateItemsPosition(oldPos);
			}
		}
	}

    public bool Contains(FeedbackItem fc)
    {
        return items.Contains(fc);  
    }

	/// <summary>
	/// Возвращает количество элементов списка.
	/// </summary>
	public int Count
	{
		get
		{
			return items.Count;
		}
	}

    /// <summary>
    /// Добавляет элемент в список обратной связи.
    /// </summary>
    /// <param name="item">
    /// Элемент обратной связи.
    /// </param>
    /// <returns>
    /// Возвращает индекс добавленного элемента.
    /// </returns>
    public int PushItem(FeedbackItem item)
    {
        int index = -1; //индекс добавленного элемента

        // An item already in the list keeps its index and is not added again.
        if (items.Count != 0) index = items.LastIndexOf(item);

        //элемент не добавлен
        if (index < 0)
        {
            //добавляем элемент в список
            index = items.Add(item);

            //задаем координаты элемента
            item.currentPos.x = firstItemPosition.x;
            // New items are placed one slot per index, against direction.y, so they slide toward
            // their target from the opposite side.
            item.currentPos.y = firstItemPosition.y + (itemHeight + itemSpacing) * index * direction.y * -1f;

			// Every item gets the slot count minus its index as its target, so the newest item
			// takes slot 1 and older ones shift one slot along. With three items, index 0 goes to
			// slot 3 and index 2 to slot 1.
			for (int i = 0; i < items.Count; i++)
			{
				MoveItemV(items.Count - i, (FeedbackItem)items[i], false);
			}
        }
		//element is being removed; bring it back
		else if (item.isMoving && item.isRemoved)
		{	
			item.isRemoved = false;		
			item.targetPos.x = firstItemPosition.x;		
		}

        return index;
    }

	/// <summary>
	/// Удаляет элемент из списка обратной связи
	/// </summary>
	/// <param name="item">Элемент обратной связи</param>
	public void RemoveItem(FeedbackItem item)
	{
		int index = -1;

		if (items.Count > 0)
		{
			index = items.LastIndexOf(item);
		}
		
		// The item stays in the list until Update sees it reach its horizontal target.
		if (index >= 0)
		{						
			//помечаем элемент как удаляемый
			item.isRemoved = true;
			
			//перемещаем элемент в конечную точку
			MoveItemH(item);
		}		
	}
	
	/// <summary>
	/// Удаляет все элементы из списка.
	/// </summary>
	public void RemoveAllItems()
	{
		for (int i = 0; i < items.Count; i++)
		{
			FeedbackItem item = (FeedbackItem)items[i];
			// Items are dropped at once, with no slide-off animation.
			item.isMoving = item.isRemoved = item.isVisible = false;
		}
		
		//очищаем массив
		items.Clear();
	}

    /// <summary>
    /// Перемещает элементы в списке.
    /// </summary>
    public void Update()
    {
        for (int i = 0; i < items.Count; i++)
        {
            FeedbackItem item = (FeedbackItem)items[i];

            if (item.isMoving)
            {
                //обновляем позиция элемента списка
                item.Update();
            }
            else
            {
				//item has been removed
                if (item.currentPos.x == item.targetPos.x && item.isRemoved == true)
                {
					//hide the item
					item.isRemoved = false; 
					item.isVisible = false;
					
					//reorder the items
					if (items.Count > 1) 
					{       
						// Only items before the removed one are moved. They move one slot closer
						// with reversed vertical velocity. Their target is computed as if the item
						// were already gone (Count minus 1).
						for (int j = i - 1; j >= 0 ; j--) 
						{
							MoveItemV(items.Count - 1 - j, (FeedbackItem)items[j], true);
						}
					}

					//удаляем элемент из списка
					items.Remove(item);
                }
            }
        }		
    }
	
	/// <summary>
	/// Перемещает элемент по горизонтали.
	/// </summary>
	/// <param name="item">
	/// Элемент обратной связи.
	/// </param>
	private void MoveItemH(FeedbackItem item)
	{		
		item.isMoving = item.isVisible = true;
		// The off-screen target is one item width past the first position in positive x, or one
		// width left of zero otherwise.
		item.targetPos.x = (direction.x > 0) ? firstItemPosition.x + itemWidth : -itemWidth;
		item.velocity.x = velocity.x * direction.x;
	}
	
	/// <summary>
	/// Перемещает элемент по вертикали.
	/// </summary>
	/// <param name="index">
	/// Индекс элемента в списке.
	/// </param>
	/// <param name="item">
	/// Элемент обратной связи.
	/// </param>
	private void MoveItemV (int index, FeedbackItem item, bool reverse)
	{
		item.isMoving = item.isVisible = true;
		// Slot index 0 would be firstItemPosition itself. Callers pass indices from 1 upward.
		item.targetPos.y = firstItemPosition.y + (itemHeight + itemSpacing) * index * direction.y;
		item.velocity.y = (reverse) ? velocity.y * direction.y * -1f : velocity.y * direction.y;
	}

	/// <summary>
	/// Shifts current and target positions by the same offset, so items in motion keep their
	/// relative paths.
	/// </summary>
	private void UpdateItemsPosition(Vector2 oldPos)
	{
		for (int i = 0; i < items.Count; i++) 
		{
			FeedbackItem item = (FeedbackItem)items[i];
			item.currentPos.x += firstItemPosition.x - oldPos.x;
			item.currentPos.y += firstItemPosition.y - oldPos.y;

			item.targetPos.x += firstItemPosition.x - oldPos.x;
			item.targetPos.y += firstItemPosition.y - oldPos.y;
		}
	}
}
