
namespace DrateLix
{
	/**
	 * An object that isn't immediately initialized 
	 * needs to define a start step.
	 *
	 */
	public abstract class SavableObject : Object
	{
		///<summary>
		/// Entité associée au SavableObject
		///</summary>
		protected SavableObjectEntity m_savableEntity;

		/// <summary>
		/// Getter de l'entité
		/// </summary>
		public SavableObjectEntity entity { get { return m_savableEntity; } protected set { m_savableEntity = value; } }

		/// <summary>
		/// Getter de l'ID de l'entité
		/// </summary>
		public ulong id { get { return m_savableEntity.id; } }

		/// <summary>
		/// Fonction appelée après le chargement
		/// </summary>
		public virtual void StartAfterLoading() { }

		public SavableObject(SavableObjectEntity entity)
		{
			// The id property reads through m_savableEntity, so it needs a non-null entity.
			m_savableEntity = entity;
		}

		/// <summary>
		/// Getter de l'entité, typée
		/// </summary>
		public T GetEntity<T>() where T : SavableObjectEntity
		{
			// Returns null when the entity is not a T.
			return m_savableEntity as T;
		}

		/// <summary>
		/// Fonction appelée à la destruction du SavableObject
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			// Destroying the object also destroys its entity. A null entity is skipped.
			m_savableEntity?.Destroy();
		}

		///<summary>
		/// Classe représentant l'entité associée au SavableObject
		///</summary>
		[System.Serializable]
		public class SavableObjectEntity : GlobalEntity
		{
		}
	}
}
