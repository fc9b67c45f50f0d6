namespace Recipes
{
	/// <summary>
	/// Токенизатор с полным набором индексов и маскировкой веб-адресов
	/// </summary>
	public class WebTokenizer : Tokenizer
	{
		/// <summary>
		/// Индекс для типа Image
		/// </summary>
		private CitationIndex imageIndex;

		/// <summary>
		/// Индекс для типа Weight
		/// </summary>
		private CitationIndex weightIndex;

		/// <summary>
		/// Индекс для типа Time
		/// </summary>
		private CitationIndex timeIndex;

		/// <summary>
		/// Индекс для типа Note
		/// </summary>
		private CitationIndex noteIndex;

		/// <summary>
		/// Индекс для типа Instruction
		/// </summary>
		private CitationIndex instructionIndex;

		/// <summary>
		/// Индекс для типа Temperature
		/// </summary>
		private CitationIndex temperatureIndex;

		/// <summary>
		/// Индекс для типа Length
		/// </summary>
		private CitationIndex lengthIndex;

		/// <summary>
		/// Получает значение, которое указывает, маскируются ли веб-адреса перед нормализацией
		/// </summary>
		protected override bool MasksWebAddresses => true;

		/// <summary>
		/// Получает единственный экземпляр <see cref="WebTokenizer"/>, инициализируя его при необходимости.
		/// Гарантирует, что в памяти содержится один экземпляр при многопоточном доступе.
		/// </summary>
		public static WebTokenizer Instance
		{
			get
			{
				return instance.Value;
			}
			}

		/// <summary>
		/// Initializes a new instance of the <see cref="WebTokenizer"/> class with its indexes.
		/// </summary>
		public WebTokenizer()
		{
			// Building every index is costly, so construction happens once through the Lazy
			// Instance, on first use.
			var configuration = EntryIndex.Instance;
			imageIndex = new CitationIndex(RecipeLoader.JoinNames(configuration.Entries));
			weightIndex = new CitationIndex(System.Linq.Enumerable.Concat(configuration.Categories, configuration.Aliases));
			timeIndex = new CitationIndex(RecipeLoader.LoadStringList(ResourceStrings.Lookup(12052)));
			noteIndex = new CitationIndex(RecipeLoader.LoadStringList(ResourceStrings.Lookup(9275)));
			instructionIndex = new CitationIndex(RecipeLoader.LoadStringList(ResourceStrings.Lookup(24280)));
			temperatureIndex = new CitationIndex(RecipeLoader.JoinNames(RecipeLoader.LoadIngredients(ResourceStrings.Lookup(25830))));
			lengthIndex = new CitationIndex(RecipeLoader.JoinNames(RecipeLoader.LoadIngredients(ResourceStrings.Lookup(25736))));

			// MatchSegment tries all seven types. Basic, Heat, Duration and fix come only from its
			// fallbacks.
			ClassMasks[InstructionField.Time] = timeIndex;
			ClassMasks[InstructionField.Note] = noteIndex;
			ClassMasks[InstructionField.Image] = imageIndex;
			ClassMasks[InstructionField.Instruction] = instructionIndex;
			ClassMasks[InstructionField.Temperature] = temperatureIndex;
			ClassMasks[InstructionField.Weight] = weightIndex;
			ClassMasks[InstructionField.Length] = lengthIndex;
		}

		/// <summary>
		/// Lazy's default mode runs the factory once, even under concurrent first access.
		/// </summary>
		private static readonly System.Lazy<WebTokenizer> instance = new System.Lazy<WebTokenizer>(() => new WebTokenizer());
	}

	/// <summary>
	/// Токенизатор только с индексом для типа Time
	/// </summary>
	public class PlainTokenizer : Tokenizer
	{
		/// <summary>
		/// Индекс для типа Time
		/// </summary>
		private CitationIndex timeIndex;

		/// <summary>
		/// Получает единственный экземпляр <see cref="PlainTokenizer"/>, инициализируя его при необходимости.
		/// Гарантирует, что в памяти содержится один экземпляр при многопоточном доступе.
		/// </summary>
		public static PlainTokenizer Instance
		{
			get
			{
				return instance.Value;
				}
			}

		/// <summary>
		/// Initializes a new instance of the <see cref="PlainTokenizer"/> class with its index.
		/// </summary>
		public PlainTokenizer()
		{
			timeIndex = new CitationIndex(RecipeLoader.LoadStringList(ResourceStrings.Lookup(10753)));

			// Only Time is indexed here. Other words fall to the numeric fallbacks or fix, and web
			// addresses are not masked because MasksWebAddresses stays false.
			ClassMasks[InstructionField.Time] = timeIndex;
		}

		private static readonly System.Lazy<PlainTokenizer> instance = new System.Lazy<PlainTokenizer>(() => new PlainTokenizer());
	}
}
