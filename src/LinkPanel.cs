namespace UruLinkbookManager
{
	/// <summary>
	/// A link-in point of a page: where a link arrives, its description and its image.
	/// </summary>
	public class LinkPanel
	{
		public DescriptivePage page;
		public string linkinpoint;
		public string description;
		public string image;
		public string condition = "";

		public LinkPanel(DescriptivePage page, string linkinpoint, string description, string image)
		{
			this.page = page;
			this.linkinpoint = linkinpoint;
			this.description = description;
			this.image = image;
		}

		public override string ToString()
		{
			return linkinpoint + " (" + description + ")";
		}
	}
}
