// Placeholder: the WebView2 stand-in lands here.
