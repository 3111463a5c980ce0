// The script functions the components call through IJSRuntime.
window.devtool = {
    // True once the text is on the clipboard, false where the page may not write to it.
    copy: async text => {
        try {
            await navigator.clipboard.writeText(text);
            return true;
        } catch {
            return false;
        }
    },
    scrollTo: id => document.getElementById(id)?.scrollIntoView({ behavior: "smooth", block: "start" }),
};
