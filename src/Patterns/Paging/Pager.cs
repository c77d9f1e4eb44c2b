/*
 * Enumerates data fetched one page at a time through a caller-supplied page function, which takes
 * a continuation token and a page size and returns a PageResult with the items, whether more pages
 * follow and the token for the next call. AbstractPager runs the lazy fetch loop; Pager hands out
 * each page as one sequence, PagingEnumerable flattens pages into single items, and
 * PagingEnumerator does the same flattening as a hand-written enumerator that can Reset. Pages are
 * fetched only as enumeration reaches them, and each new enumeration starts again from the initial
 * token. Count is delegated to an optional count function given the initial token.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Common.Collections;

namespace Common.Patterns.Paging
{
    /// <summary>
    /// Holds the paging setup shared by Pager and PagingEnumerable; the fields never change after
    /// construction, so several enumerations can run from the same instance.
    /// </summary>
    public abstract class AbstractPager<TItem,TToken> : ICountable
    {
        private int mPageSize;
        private TToken mInitialToken;
        private PageFunc<TItem, TToken> mPageFunc;
        private CountFunc<TToken> mCountFunc;

        public AbstractPager(int pPageSize, TToken pInitialToken, PageFunc<TItem, TToken> pPageFunc, CountFunc<TToken> pCountFunc)
        {
            mPageSize = pPageSize;
            mInitialToken = pInitialToken;
            mPageFunc = pPageFunc;
            mCountFunc = pCountFunc;
        }

        public int Count
        {
            get
            {
                // The count function is optional; without one, Count throws NotSupportedException.
                if (mCountFunc == null)
                {
                    throw new NotSupportedException();
                }

                // Not cached, so every read of Count calls the count function again.
                return mCountFunc(mInitialToken);
            }
        }

        protected IEnumerable<IEnumerable<TItem>> GetPages()
        {
            // Seeded with IsMore true and the initial token, so the page function is always called
            // at least once and its first call gets the initial token.
            PageResult<TItem, TToken> lResult = new PageResult<TItem, TToken>(new TItem[] {}, true, mInitialToken);

            // The page that reports no more is still yielded; a source with two pages, the first
            // saying more and the second not, gives two calls and two yielded pages.
            while (lResult.IsMore)
            {
                // ridiculous but VS does not colour or syntax check properly with the internal assignment
                // and yields an error where doing it like this seems to work fine
                lResult = mPageFunc(lResult.NextToken, mPageSize);
                // Pages are yielded as returned, so an empty page shows up as an empty sequence.
                yield return lResult.Items;
            }
        }
    }

    public class Pager<TItem, TToken> : AbstractPager<TItem, TToken>, IEnumerable<IEnumerable<TItem>>
    {
        public Pager(int pPageSize, TToken pInitialToken, PageFunc<TItem, TToken> pPageFunc, CountFunc<TToken> pCountFunc)
            : base(pPageSize, pInitialToken, pPageFunc, pCountFunc)
        {
        }

        /// <summary>
        /// Each call starts a new GetPages iterator, so enumerating twice calls the page function
        /// again from the initial token.
        /// </summary>
        public System.Collections.Generic.IEnumerator<System.Collections.Generic.IEnumerable<TItem>> GetEnumerator()
        {
            return GetPages().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// Result of one page call; the item sequence, more flag and next token are fixed at
    /// construction.
    /// </summary>
    public sealed class PageResult<TItem, TToken>
    {
        public PageResult(IEnumerable<TItem> pItems, bool pIsMore, TToken pNextToken)
        {
            // An empty page must be an empty sequence, never null.
            if (pItems == null)
            {
                throw new ArgumentOutOfRangeException("pItems");
            }

            Items = pItems;
            IsMore = pIsMore;
            NextToken = pNextToken;
        }

        public IEnumerable<TItem> Items { get; protected set; }
        public bool IsMore { get; protected set; }
        public TToken NextToken { get; protected set; }

    }

    /// <summary>
    /// Flattens pages into a single sequence of items, for callers who do not care where page
    /// boundaries fall.
    /// </summary>
    public class PagingEnumerable<TItem, TToken> : AbstractPager<TItem, TToken>, IEnumerable<TItem>
    {
        public PagingEnumerable(int pPageSize, TToken pInitialState, PageFunc<TItem, TToken> pPageFunc, CountFunc<TToken> pCountFunc)
            : base(pPageSize, pInitialState, pPageFunc, pCountFunc)
        {
        }

        /// <summary>
        /// Empty pages add nothing, and the next page is fetched only once the consumer moves past
        /// the last item of the current one.
        /// </summary>
        public virtual System.Collections.Generic.IEnumerator<TItem> GetEnumerator()
        {
            foreach (IEnumerable<TItem> lPage in GetPages())
            {
                foreach (TItem lItem in lPage)
                {
                    yield return lItem;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// Enumerator that uses a Function to acquire pages of data
    /// MovePrevious not currently supported (and probably won't be)
    /// </summary>
    public class PagingEnumerator<TItem, TToken> : IEnumerator<TItem>
    {
        /// <summary>
        /// Once set, every member except Dispose throws ObjectDisposedException.
        /// </summary>
        private bool mDisposed = false;
        private PageFunc<TItem, TToken> mPageDel;
        private int mBatchSize;
        private TToken mInitialToken = default(TToken);

        // reifying
        private PageResult<TItem, TToken> mPageResult = null;
        /// <summary>
        /// mPageResult and mEnumerator are both null before the first MoveNext and after Reset;
        /// Current uses that to detect an enumerator that has not started.
        /// </summary>
        private IEnumerator<TItem> mEnumerator = null;

        public PagingEnumerator(PageFunc<TItem, TToken> pPageDel, int pBatchSize, TToken pIntialToken)
        {
            mPageDel = pPageDel;
            mBatchSize = pBatchSize;
            mInitialToken = pIntialToken;
        }

        /// <summary>
        /// Starts from the default token, such as null or 0, for sources whose first page needs no
        /// token.
        /// </summary>
        public PagingEnumerator(PageFunc<TItem, TToken> pPageDel, int pBatchSize)
            : this(pPageDel, pBatchSize, default(TToken))
        {
        }

        #region IEnumerator<TItem> Members

        /// <summary>
        /// Gets the current item.
        /// MoveNext must be called first, otherwise an InvalidOperationException will be thrown
        /// 
        /// To reset an Enumerator you should Reset it, this will allow MoveNext to be called
        /// again thereby allowing you to acquire the first item
        /// </summary>
        public TItem Current
        {
            get 
            {
                if (mDisposed)
                {
                    throw new ObjectDisposedException(GetType().AssemblyQualifiedName);
                }
                // Past the end, Current forwards to the last page's own enumerator, whose behavior
                // decides what is returned.
                if (mPageResult == null || mEnumerator == null) 
                {
                    throw new InvalidOperationException("MoveNext has not been called");
                }

                return mEnumerator.Current;
            }
        }

        #endregion

        /// <summary>
        /// Only a call with pDisposing true marks this disposed and frees the page enumerator.
        /// </summary>
        protected virtual void Dispose(bool pDisposing)
        {
            if (!mDisposed)
            {
                if (pDisposing)
                {
                    if (mEnumerator != null)
                    {
                        mEnumerator.Dispose();
                    }
                    mDisposed = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get { return this.Current; }
        }

        public bool MoveNext()
        {
            if (mDisposed)
            {
                throw new ObjectDisposedException(GetType().AssemblyQualifiedName);
            }

            // reify on first invocation
            if (mPageResult == null)
            {
                // The first page is fetched lazily here with the initial token, and again after
                // every Reset.
                mPageResult = mPageDel(mInitialToken, mBatchSize);
                mEnumerator = mPageResult.Items.GetEnumerator();
            }

            // move to next
            bool lMoved = mEnumerator.MoveNext();

            // if we are at end and we still need more then get it
            while (!lMoved && mPageResult.IsMore)
            {
                // go get more
                PageResult<TItem, TToken> lNewPageResult = mPageDel(mPageResult.NextToken, mBatchSize);
                // Pages after the first are checked for null so the error names the page function.
                if (lNewPageResult == null)
                {
                    throw new InvalidOperationException(string.Format("The Paging Delegate {0}::{1} must not return null", mPageDel.Method.DeclaringType.AssemblyQualifiedName, mPageDel.Method.Name));
                }

                // The finished page's enumerator is disposed before the next page replaces it.
                mEnumerator.Dispose();
                mPageResult = lNewPageResult;
                mEnumerator = mPageResult.Items.GetEnumerator();
                // Empty pages are skipped by repeating the loop: a first page of 0 items saying
                // more, then one of 3 items, makes this call return the first of those 3.
                lMoved = mEnumerator.MoveNext();
            }

            // false only when the current page is used up and it reported no more pages.
            return lMoved;
        }

        /// <summary>
        /// Resets this enumerator to prior to the first item
        /// </summary>
        public void Reset()
        {
            if (mDisposed)
            {
                throw new ObjectDisposedException(GetType().AssemblyQualifiedName);
            }

            if (mEnumerator != null)
            {
                mEnumerator.Dispose();
                mEnumerator = null;
            }
            // Clearing the page makes the next MoveNext fetch again from the initial token.
            mPageResult = null;
        }

        #endregion
    }
}
