/*
 * Marks recipe validation errors so that PdfController reports their message unchanged.
 */
using System;

namespace CoreServiceAPI.Controllers
{
	public class PublishingControllerException : ApplicationException
	{
		public PublishingControllerException(string message) : base(message)
		{
		}
	}
}
