/*
 * Shows the player's health on the HUD as a row of animated strawberry icons, one per point. The
 * bar owns a list of icon entities: Awake adds and animates the first health icons, DecreaseHealth
 * pops the last one and lets it play its destroy animation before it removes itself, RefillHealth
 * appends icons until the list reaches health again, and Removed clears whatever is left.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.SS2023Helper.Entities
{
	[Tracked(false)]
	public class PlayerHealthBar : Entity
	{
		public PlayerHealthBar(int amountHealth)
		{
			this.berryList = new List<StrawberryIcon>();
			for (int i = 1; i <= amountHealth; i++)
			{
				this.berryList.Add(new StrawberryIcon());
			}
			this.health = amountHealth;
			this.Tag = Tags.HUD;
			base.AddTag(Tags.Global);
		}

		public override void Awake(Scene scene)
		{
			base.Awake(scene);
			this.level = base.SceneAs<Level>();
			base.Position = new Vector2(50f, 1020f);
			this.drawBar();
		}

		private void drawBar()
		{
			for (int i = 0; i < this.health; i++)
			{
				this.level.Add(this.berryList[i]);
				// Icons sit 120 units apart starting at x 40, so the third icon (i = 2) is placed
				// at x 280, y 950.
				this.berryList[i].drawIcon(new Vector2(40 + 120 * i, 950f));
			}
		}

		public void RefillHealth()
		{
			// Counting from the current icon total means only the missing icons are created;
			// nothing happens if the list already holds health or more.
			int index = this.berryList.Count;
			while (index < this.health)
			{
				StrawberryIcon strawberryIcon = new StrawberryIcon();
				this.berryList.Add(strawberryIcon);
				this.level.Add(strawberryIcon);
				strawberryIcon.drawIcon(new Vector2(40 + 120 * index, 950f));
				index++;
			}
		}

		public void DecreaseHealth()
		{
			if (this.berryList.Count > 0)
			{
				this.berryList[this.berryList.Count - 1].removeIcon();
				// The entry leaves the list at once while the icon stays in the scene for its 0.88
				// s destroy animation, so Count matches the icons still counted as health.
				this.berryList.RemoveAt(this.berryList.Count - 1);
				return;
			}
			Logger.Log("Health Render", "No StrawberryIcon to remove");
		}

		public override void Removed(Scene scene)
		{
			base.Removed(scene);
			// Icons already being destroyed are no longer in the list and remove themselves.
			foreach (StrawberryIcon strawberryIcon in this.berryList)
			{
				strawberryIcon.RemoveSelf();
			}
			this.berryList.Clear();
		}

		public override void Render()
		{
			base.Render();
		}

		private Level level;

		private List<StrawberryIcon> berryList;

		public int health;

		private class StrawberryIcon : Entity
		{
			public StrawberryIcon()
			{
				base.Add(this.berrySprite = SS2023Module.GuiBank.Create("strawberryIcon"));
				this.Tag = Tags.HUD;
				base.AddTag(Tags.Global);
			}

			public void drawIcon(Vector2 position)
			{
				this.Position = position;
				base.Add(new Coroutine(this.drawRoutine(), true));
			}

			private IEnumerator drawRoutine()
			{
				this.berrySprite.Play("createStrawberry", false, false);
				yield return 0.32f;
			}

			public void removeIcon()
			{
				base.Add(new Coroutine(this.removeRoutine(), true));
			}

			private IEnumerator removeRoutine()
			{
				this.berrySprite.Play("destroyStrawberry", false, false);
				yield return 0.88f;
				base.RemoveSelf();
			}

			public override void Render()
			{
				base.Render();
				// Hides the icon while the game is paused and shows it again once play resumes.
				if (base.Scene.Paused)
				{
					this.berrySprite.Visible = false;
					return;
				}
				this.berrySprite.Visible = true;
			}

			private Sprite berrySprite;
		}
	}
}
