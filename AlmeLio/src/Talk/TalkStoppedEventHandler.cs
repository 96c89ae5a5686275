/*
 * Handler signature, taking a sender and plain EventArgs, for talk-stopped notifications.
 */
using System;

namespace AlmeLio.Talk;

public delegate void TalkStoppedEventHandler(object sender, EventArgs e);
