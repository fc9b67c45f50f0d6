/*
 * Maps each InstructionField value to a display name taken from ResourceStrings. TokenCursor
 * compares fields through these names when checking segment marks, so two fields that resolve to
 * the same string would be indistinguishable there.
 */
namespace Recipes
{
	/// <summary>
	/// Extension metod для InstructionField enum
	/// </summary>
	public static class NameExtensions
	{
		/// <summary>
		/// Возвращает имя типа в формате для представления.
		/// </summary>
		/// <param name="field">Тип.</param>
		/// <returns>Название типа; для неизвестного типа выбрасывается исключение.</returns>
		public static string GetName(this InstructionField field)
		{
			switch (field)
			{
				case InstructionField.Plain:
					return ResourceStrings.Lookup(4348);
				case InstructionField.Basic:
					return ResourceStrings.Lookup(4333);
				case InstructionField.Heat:
					return ResourceStrings.Lookup(4253);
				case InstructionField.Time:
					return ResourceStrings.Lookup(4242);
				case InstructionField.Temperature:
					return ResourceStrings.Lookup(4237);
				case InstructionField.Length:
					return ResourceStrings.Lookup(4225);
				case InstructionField.Weight:
					return ResourceStrings.Lookup(4282);
				case InstructionField.Instruction:
					return ResourceStrings.Lookup(4269);
				case InstructionField.Image:
					return ResourceStrings.Lookup(4257);
				case InstructionField.Duration:
					return ResourceStrings.Lookup(12116);
				case InstructionField.Note:
					return ResourceStrings.Lookup(12104);
				default:
					// Any value without a case, such as an undefined integer cast to the enum,
					// throws ArgumentOutOfRangeException carrying its numeric value, so a new enum
					// member needs a case here.
					throw new System.ArgumentOutOfRangeException(ResourceStrings.Lookup(12099), (int)field, ResourceStrings.Lookup(12159));
			}
		}
	}
}
