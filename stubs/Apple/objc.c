// Stands in for the Objective-C runtime's objc_msgSendSuper (libobjc), the one runtime call that the Mac front-end
// makes itself (Editor.BaseInsertText: insertText:replacementRange: sent to the super class). Built with cc into
// libobjc-stand-in.so beside the program; ObjCRuntime.Runtime loads it for /usr/lib/libobjc.dylib and hands it the
// managed method that each call is forwarded to.
#include <stdint.h>

typedef struct {
	intptr_t location;
	intptr_t length;
} NSRange;

typedef void (*MessageSendSuper) (void *receiver, void *selector, void *arg1, NSRange arg2);

static MessageSendSuper forward;

void objc_stand_in_set_handler (MessageSendSuper handler)
{
	forward = handler;
}

void objc_msgSendSuper (void *receiver, void *selector, void *arg1, NSRange arg2)
{
	forward (receiver, selector, arg1, arg2);
}
