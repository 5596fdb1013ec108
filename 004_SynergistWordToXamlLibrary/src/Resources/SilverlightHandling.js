var imagesPath = "./ClientBin/";

// Called by the plug-in (the onError param of preview.html) when the viewer fails to load or run.
function onSilverlightError(sender, args) {
    throw new Error("Unhandled Error in Silverlight Application " + args.ErrorCode + ": " + args.ErrorType + " " + args.ErrorMessage);
}
