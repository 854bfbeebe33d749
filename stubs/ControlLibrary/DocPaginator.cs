/*
 * Stand-in for ControlLibrary.dll, the library that ships beside the program (see README).
 * Gives only the pages of a page range (1-based, as the print dialog gives it) of a document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ControlLibrary
{
    public class DocPaginator : DocumentPaginator
    {
        private readonly DocumentPaginator _paginator;
        private readonly PageRange _range;

        public DocPaginator(DocumentPaginator paginator, PageRange range)
        {
            _paginator = paginator;
            _range = range;
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            return _paginator.GetPage(_range.PageFrom - 1 + pageNumber);
        }

        public override bool IsPageCountValid => _paginator.IsPageCountValid;

        public override int PageCount => _range.PageTo - _range.PageFrom + 1;

        public override Size PageSize
        {
            get => _paginator.PageSize;
            set => _paginator.PageSize = value;
        }

        public override IDocumentPaginatorSource Source => _paginator.Source;
    }
}
