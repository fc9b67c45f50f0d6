using System.Collections.Generic;

namespace Recipes
{
	/// <summary>
	/// Словарь групп по умолчанию для веб-токенизатора
	/// </summary>
	public class CustomDictionary : Rewriter
	{
		/// <summary>
		/// Инициализирует новый экземпляр <see cref="CustomDictionary"/> с веб-токенизатором и группами по умолчанию.
		/// </summary>
		public CustomDictionary()
			: base(WebTokenizer.Instance, groups)
		{

		}

		/// <summary>
		/// Группы по умолчанию
		/// </summary>
		private static Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>
		{
			[ResourceStrings.Lookup(4450)] = new List<string> { ResourceStrings.Lookup(4352), ResourceStrings.Lookup(4571), ResourceStrings.Lookup(9563), ResourceStrings.Lookup(9655), ResourceStrings.Lookup(9306), ResourceStrings.Lookup(9280), ResourceStrings.Lookup(9316), ResourceStrings.Lookup(9232) },
			[ResourceStrings.Lookup(9276)] = new List<string> { ResourceStrings.Lookup(9452), ResourceStrings.Lookup(9373), ResourceStrings.Lookup(9351), ResourceStrings.Lookup(9377), ResourceStrings.Lookup(9028) },
			[ResourceStrings.Lookup(9071)] = new List<string> { ResourceStrings.Lookup(9008), ResourceStrings.Lookup(9159), ResourceStrings.Lookup(9109), ResourceStrings.Lookup(9150), ResourceStrings.Lookup(9127), ResourceStrings.Lookup(8780), ResourceStrings.Lookup(8820), ResourceStrings.Lookup(8725), ResourceStrings.Lookup(8753), ResourceStrings.Lookup(8905) },
			[ResourceStrings.Lookup(8862)] = new List<string> { ResourceStrings.Lookup(8861), ResourceStrings.Lookup(8847), ResourceStrings.Lookup(8833), ResourceStrings.Lookup(8878), ResourceStrings.Lookup(8269), ResourceStrings.Lookup(8212), ResourceStrings.Lookup(8195) },
			[ResourceStrings.Lookup(8227)] = new List<string> { ResourceStrings.Lookup(8386), ResourceStrings.Lookup(8435), ResourceStrings.Lookup(8347) },
			[ResourceStrings.Lookup(8320)] = new List<string> { ResourceStrings.Lookup(8376), ResourceStrings.Lookup(13343) },
			[ResourceStrings.Lookup(13047)] = new List<string> { ResourceStrings.Lookup(13043), ResourceStrings.Lookup(13028) },
			[ResourceStrings.Lookup(12947)] = new List<string> { ResourceStrings.Lookup(12942), ResourceStrings.Lookup(12984), ResourceStrings.Lookup(12568), ResourceStrings.Lookup(12605), ResourceStrings.Lookup(12747), ResourceStrings.Lookup(12784), ResourceStrings.Lookup(12768), ResourceStrings.Lookup(17969) },
			[ResourceStrings.Lookup(17954)] = new List<string> { ResourceStrings.Lookup(17953), ResourceStrings.Lookup(18120) },
			[ResourceStrings.Lookup(18160)] = new List<string> { ResourceStrings.Lookup(18156), ResourceStrings.Lookup(23739), ResourceStrings.Lookup(23724), ResourceStrings.Lookup(23386), ResourceStrings.Lookup(23368), ResourceStrings.Lookup(25213), ResourceStrings.Lookup(25192), ResourceStrings.Lookup(25113), ResourceStrings.Lookup(25094), ResourceStrings.Lookup(25147), ResourceStrings.Lookup(25132) },
			[ResourceStrings.Lookup(25309)] = new List<string> { ResourceStrings.Lookup(32656), ResourceStrings.Lookup(99724), ResourceStrings.Lookup(99714), ResourceStrings.Lookup(99401), ResourceStrings.Lookup(99454), ResourceStrings.Lookup(99432) },
			[ResourceStrings.Lookup(99353)] = new List<string> { ResourceStrings.Lookup(99348), ResourceStrings.Lookup(99332) },
			[ResourceStrings.Lookup(99380)] = new List<string> { ResourceStrings.Lookup(99376), ResourceStrings.Lookup(99361), ResourceStrings.Lookup(99537), ResourceStrings.Lookup(99480), ResourceStrings.Lookup(99517) },
			[ResourceStrings.Lookup(115759)] = new List<string> { ResourceStrings.Lookup(115915), ResourceStrings.Lookup(115961), ResourceStrings.Lookup(115945), ResourceStrings.Lookup(115863), ResourceStrings.Lookup(125240) },
			[ResourceStrings.Lookup(123738)] = new List<string> { ResourceStrings.Lookup(123737), ResourceStrings.Lookup(123661), ResourceStrings.Lookup(123650), ResourceStrings.Lookup(123704), ResourceStrings.Lookup(123694), ResourceStrings.Lookup(123682), ResourceStrings.Lookup(123862), ResourceStrings.Lookup(123847) },
		};
	}
}
