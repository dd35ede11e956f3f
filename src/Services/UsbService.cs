/*
 * Listens for Windows device-change messages on a hidden native window and publishes
 * ReloadIconsEvent whenever a device arrives or its removal completes. The handle is created in
 * the constructor and destroyed by the first Dispose call.
 */
using wellevia.Events;
using wellevia.Interfaces;
using System;
using System.Windows.Forms;

namespace wellevia.Services
{
    public class UsbService : NativeWindow, IUsbService
    {
        private const int WM_DEVICECHANGE = 0x0219;             // device change event
        private const int DBT_DEVICEARRIVAL = 0x8000;           // system detected a new device
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;    // device is gone

        private bool _isDisposed;
        private IEventAggregator _eventAggregator;

        internal UsbService(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // An empty CreateParams creates a hidden window whose only role is to receive messages
            // for WndProc.
            CreateHandle(new CreateParams());
            _isDisposed = false;
        }

        protected override void WndProc(ref Message msg)
        {
            // Base processing runs first for every message. Device-change codes other than the two
            // below pass without publishing anything.
            base.WndProc(ref msg);
            if (msg.Msg == WM_DEVICECHANGE)
            {
                int code = msg.WParam.ToInt32();
                if (code == DBT_DEVICEARRIVAL || code == DBT_DEVICEREMOVECOMPLETE)
                {
                    _eventAggregator.Publish(new ReloadIconsEvent());
                }
            }
        }

        public void Dispose()
        {
            // Calls after the first do nothing, so the handle is destroyed only once.
            if (!_isDisposed)
            {
                DestroyHandle();
                _isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }
    }
}
