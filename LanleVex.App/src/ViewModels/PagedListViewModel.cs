/*
 * Shared paging logic for list view models. Subclasses supply Fetch and Convert, while LoadPage
 * and LoadMore keep the current page, page size and total pages between calls.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Telsavex.Core.API;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     페이지 단위로 불러오는 목록: page 1 은 목록을 새로 채우고, 그 뒤 페이지는 덧붙임
    /// </summary>
    public abstract class PagedListViewModel<TSource, TItem> : ViewModelBase
    {
        private bool _isLoading;
        private int _page;
        private int _size = 20;
        private int _totalPages;

        protected ObservableCollection<TItem> Items { get; } = new ObservableCollection<TItem>();

        public bool IsLoading
        {
            get => _isLoading;
            private set => Set(ref _isLoading, value);
        }

        public bool IsMoreLoading { get; private set; }

        protected abstract Task<ApiModels.ListResponse<TSource>> Fetch(int page, int size);

        protected abstract TItem Convert(TSource source);

        protected async Task LoadPage(int page, int size)
        {
            IsLoading = true;
            var response = await Fetch(page, size);

            // Cleared only after the fetch returns, so the old list stays visible while page 1
            // reloads.
            if (page == 1)
                Items.Clear();
            foreach (var source in response.Data ?? new())
                Items.Add(Convert(source));

            _page = page;
            _size = size;
            // A missing Pagination gives 0, which stops LoadMore. For example, after page 2 of 3
            // LoadMore fetches page 3; after that _page >= _totalPages and it returns.
            _totalPages = response.Pagination?.TotalPages ?? 0;
            IsLoading = false;
        }

        /// <summary>
        ///     남은 페이지가 있으면 다음 페이지
        /// </summary>
        protected async Task LoadMore()
        {
            // IsMoreLoading blocks overlapping scroll-triggered calls. A LoadMore before any
            // LoadPage returns at once, because both counters are still 0.
            if (IsMoreLoading || _page >= _totalPages)
                return;

            IsMoreLoading = true;
            await LoadPage(_page + 1, _size);
            IsMoreLoading = false;
        }
    }
}
