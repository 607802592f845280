/*
 * A ViewPager that handles touch exactly like its base, except that a Java
 * IllegalArgumentException thrown during that handling is caught and the event is reported as not
 * handled, so the exception does not escape the touch dispatch.
 */
using Android.Content;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Java.Lang;

namespace com.Drabelix.ZoomFI.App
{
    public class DrabelixViewPager : ViewPager
    {
        /// <summary>
        /// The Xamarin runtime uses this constructor when it wraps a Java instance that already
        /// exists.
        /// </summary>
        protected DrabelixViewPager(System.IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public DrabelixViewPager(Context context) : base(context)
        {
        }

        public DrabelixViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            try
            {
                return base.OnTouchEvent(e);
            }
            catch (IllegalArgumentException exception)
            {
                return false;
            }
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            try
            {
                return base.OnInterceptTouchEvent(ev);
            }
            catch (IllegalArgumentException exception)
            {
                // Returning false leaves the gesture to the child views instead of the pager.
                return false;
            }
        }
    }
}
