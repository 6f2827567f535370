/*
 * Runs an in-game text terminal drawn on a TextMesh. A boot coroutine fills the screen first.
 * Update then feeds typed characters into the bottom input row, and Enter hands the line to a
 * keyword responder. The responder picks one reply at random and remembers a follow-up branch for
 * the next line. All screen text lives in the display list, whose last entry is used as the input
 * row, and any edit sets changed so that Update rebuilds the mesh text only when needed. The
 * booting flag blocks typing while the boot text or credits roll, and the replies "close" and
 * "credits" act as sentinels that Answer turns into hiding the object or starting the credit roll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Rewired;

using Random = UnityEngine.Random;


public class Console : MonoBehaviour {
    public TextMesh textmesh;
    /// <summary>
    /// Maximum characters in a typed line; replies are wrapped so each row, prefix included, is
    /// this wide.
    /// </summary>
    public int width = 36;
    /// <summary>
    /// Maximum rows kept in display; AddString drops the oldest rows beyond this.
    /// </summary>
    public int height = 11;
    /// <summary>
    /// Set to this object in Start; a second Console would overwrite it.
    /// </summary>
    public static GameObject console;

    public AudioClip aclip;
    public AudioSource asource;
    public TextAsset creditsfile;

    /// <summary>
    /// Rows shown on the TextMesh, oldest first; Update and DoInput write the last row as the input
    /// line, so it must not be empty once boot has finished.
    /// </summary>
    private List<string> display = new List<string>();
	[HideInInspector]
	public bool booting = true;
    /// <summary>
    /// Dirty flag; RedrawTextMesh clears it and Update redraws only while it is set.
    /// </summary>
    private bool changed = true;
    /// <summary>
    /// The line being typed, without the "_" cursor shown after it on screen.
    /// </summary>
    private string question = string.Empty;
    public float answervol = 0.1f;
    /// <summary>
    /// Branch chosen with the previous reply; "none" and the empty string match no branch test in
    /// MakeAnswer, so only the general keywords apply.
    /// </summary>
    private string currentbranch = "none";
    /// <summary>
    /// Parallel with moodset: entry i of moodset is the branch entered if answerset[i] is the reply
    /// chosen, so every Add to one must be paired with an Add to the other.
    /// </summary>
    private List<string> answerset = new List<string>();
    private List<string> moodset = new List<string>();
    public float creditdelay = 0.05f;
    /// <summary>
    /// Reused by Presses, so the list a caller receives is cleared and refilled on the next call.
    /// </summary>
    private List<KeyCode> presses = new List<KeyCode>();

    /// <summary>
    /// True only until Start runs, so the OnEnable call Unity makes before Start does not redraw or
    /// end booting early.
    /// </summary>
    private bool initialboot = true;

    void Start() {
        console = this.gameObject;
        StartCoroutine("BootSequence");
        // Runs after the first OnEnable, so later re-activations take the redraw path in OnEnable.
        initialboot = false;
    }

    void AddString(string str) {
        display.Add(str);
        while (display.Count > height) display.RemoveAt(0);
        changed = true;
    }

    /// <summary>
    /// Wraps a reply into rows of width-1 characters behind a one-character prefix: "&gt;" on the
    /// first chunk and a space on the rest. Example with width 36 and an 80-character reply: chunks
    /// start at 0, 35 and 70, with 35, 35 and 10 characters.
    /// </summary>
    void AddReply(string answer) {
        int i =0;
        while (i < answer.Length) {
            // Spaces at the start of a chunk are skipped, so a wrapped row never begins with
            // blanks; if the reply itself starts with spaces, i is no longer 0 and even the first
            // row gets the space prefix.
            while (i < answer.Length && answer[i] == ' ') {i++;}
            if (i<answer.Length) {
                string holder =  answer.Substring(i, Mathf.Min(width-1, answer.Length-i));
                if (i == 0) AddString(">" + holder);
                else AddString(" " + holder);
                i+= width-1;
            }  
           
        }
        // A new empty input row with its cursor goes below the reply, and the typed line is reset.
        AddString("_");
        question = string.Empty;
    }

    /// <summary>
    /// Gathers every matching candidate reply with its follow-up branch, then picks one uniformly;
    /// branch tests and general keyword tests all add to the same pool. Matching uses Contains, so
    /// short keywords also hit inside longer words. Example: in the "feelfrustrated" branch, "i
    /// don't know" contains "no", so the pool is that branch's "no" reply plus the two "don't know"
    /// replies, each chosen with chance 1/3.
    /// </summary>
    string MakeAnswer(string response) {
        // Both lists are shared fields, so they are emptied before every line.
        answerset.Clear();
        moodset.Clear();
        // Keywords are matched in lower case, the ":D" and "D:" emoticons as ":d" and "d:".
        response = response.ToLowerInvariant();
        // Clears the screen and returns the empty string, which Answer treats as "already
        // handled"; currentbranch is left unchanged.
        if (response == "cls" || response == "clear") {
            display.Clear();
            display.Add("_");
            question = string.Empty;
            asource.PlayOneShot(aclip,answervol);
            return string.Empty;
        }
        // Command words return sentinels before any branch test, so currentbranch stays as it was.
        if (response == "close" || response == "quit") {return "close";}
        if (response == "credits") {return "credits";}

        // Branch tests run only for the branch set by the previous reply.
        if (currentbranch == "dunno") {
            answerset.Add("How did you determine that?");
            moodset.Add(string.Empty);
        }
        if (currentbranch == "feelfrustrated") {
            if (response.Contains("yes") || response.Contains("yeah") || response.Contains("yip") ||
                response.Contains("yea") || response.Contains("yah") || response.Contains(":d") || response.Contains(":)") || 
                response.Contains("sometimes") || response.Contains("maybe")) {
                answerset.Add("If you weren't ever frustrated, what might you do right now that you aren't doing?");
                moodset.Add(string.Empty);
            }
            if (response.Contains("no") || response.Contains("nah") || response.Contains("nope") ||
                response.Contains("na") || response.Contains("not") || response.Contains(":(") ||
                response.Contains("d:")) {
                answerset.Add("What do you do in everyday life to prevent yourself being frustrated that you aren't doing in this level?");
                moodset.Add(string.Empty);
            }
        }
        if (currentbranch == "feelsad") {
            if (response.Contains("yes") || response.Contains("yeah") || response.Contains("yip") ||
                response.Contains("yea") || response.Contains("yah") || response.Contains(":d") || response.Contains(":)") || 
                response.Contains("sometimes") || response.Contains("maybe")) {
                answerset.Add("What could you have done earlier that might have made things different now?");
                moodset.Add(string.Empty);
            }
            if (response.Contains("no") || response.Contains("nah") || response.Contains("nope") ||
                response.Contains("na") || response.Contains("not") || response.Contains(":(") ||
                response.Contains("d:")) {
                answerset.Add("What are you doing in your life that you're not following through on in the game?");
                moodset.Add(string.Empty);
            }
        }

        if (currentbranch == "hint") {
            if (response.Contains("yes") || response.Contains("yeah") || response.Contains("yip") ||
                response.Contains("yea") || response.Contains("yah") || response.Contains(":d") || response.Contains(":)") || 
                response.Contains("please")) {
                // Choosing this reply keeps the conversation in the "hint" branch for the
                // following line.
                answerset.Add("are you sure?");moodset.Add("hint");
                answerset.Add("If someone asked you for a hint to this level, what sort of hint might you give them?");
                moodset.Add(string.Empty);
            }
            if (response.Contains("no") || response.Contains("nah") || response.Contains("nope") ||
                response.Contains("na") || response.Contains("not") || response.Contains(":(") ||
                response.Contains("d:")) {
                answerset.Add("Ah, ok.");
                moodset.Add(string.Empty);
            }
        }
        if (currentbranch == "easiestlevel") {
            if (response.Contains("no") || response.Contains("nah") || response.Contains("nope") ||
                response.Contains("na") || response.Contains("not") || response.Contains(":(") ||
                response.Contains("d:")) {
                answerset.Add("How might other people try to solve this level?");
                moodset.Add(string.Empty);
            }
        }
        if (currentbranch == "cantsure") {
            if (response.Contains("yes") || response.Contains("yeah") || response.Contains("yip") ||
                response.Contains("yea") || response.Contains("yah") || response.Contains(":d") || response.Contains(":)") ) {
                answerset.Add("That's interesting.");
                moodset.Add(string.Empty);
                answerset.Add("It's good to be sure about things.");
                moodset.Add(string.Empty);
            }
            if (response.Contains("no") || response.Contains("nah") || response.Contains("nope") ||
                response.Contains("na") || response.Contains("not") || response.Contains(":(") ||
                response.Contains("d:")) {
                answerset.Add("What would you need to do to be sure?");
                moodset.Add(string.Empty);
            }
        }

        // Runs whatever the current branch is, so a "yes" inside a branch adds these two
        // candidates beside the branch's own.
        if (response.Contains("yes") || response.Contains("yeah") || response.Contains("yip") ||
                response.Contains("yea") || response.Contains("yah") || response.Contains(":d") || response.Contains(":)")) {
            answerset.Add("You seem quite positive.");
            moodset.Add(string.Empty);
            answerset.Add("It's good to be sure about things.");
                moodset.Add(string.Empty);
        }

        if (response.Contains("don't know") || response.Contains("dunno") || response.Contains("idk")) {
            answerset.Add("Look closely. What's going on that's unusual?");
            moodset.Add(string.Empty);
            answerset.Add("What *do* you know?");
            // Picking this reply moves the next line into the "dunno" branch, where any input gets
            // the follow-up question.
            moodset.Add("dunno");
        }
        if (response.Contains("i can't") || response.Contains("cannot")) {
            answerset.Add("Can't you?");
            moodset.Add(string.Empty);
            answerset.Add("Are you sure about that?");
            moodset.Add("cantsure");
        }
        if (response.Contains("stuck")) {
            answerset.Add(Utility.Random<string>(new string[] {
                "Think about how you got into that position.",
                "Is there anything you could've done earlier that'd've prevented you from being stuck now?",
                "How do you feel about being stuck?",
                "Nothing else you could do?"
            }));
            moodset.Add(string.Empty);
        }
        if (response.Contains("?")) {
            answerset.Add(Utility.Random<string>(new string[] {
                    "what do you think?" ,
                    "I sometimes wonder that myself.",
                    "yeah, maybe.",
                "Why do you ask?",
                "Does that question interest you?",
                "WHAT ANSWER WOULD PLEASE YOU THE MOST?",
                "Are such questions on your mind often?",
                "how would that help you now?"
            }));
            moodset.Add(string.Empty);
        }
        if (response.Contains("weird") || response.Contains("unusual")) {
            answerset.Add(Utility.Random<string>(new string[] {
                "What makes you think that's weird?",
                "Why might something weird like that be there?"
            }));
            moodset.Add(string.Empty);
        }
        if (response.Contains("advice")) {
            answerset.Add("If someone asked you that question, what sort of advice might you give them?");
            moodset.Add(string.Empty);
        }
        if (response.Contains("impossible")) {
            answerset.Add(Utility.Random<string>(new string[] {
                "What makes you think it's impossible?",
                "What would have to be different in order for that to be possible?",
                "Is that a thing you would want to do if it were possible?"
            }));
            moodset.Add(string.Empty);
        }
        if (response.Contains("sausage")) {
            answerset.Add(Utility.Random<string>(new string[] {
                "Have you thought about it from the sausage's perspective?",
                "Which sausage do you think you should cook first?",
                "You know how to cook that sausage."
            }));
            moodset.Add(string.Empty);
        }
        // Adds two candidates; only the second leads into the "easiestlevel" branch.
        if (response.Contains("level") || response.Contains("grange") || response.Contains("rough") ||
                response.Contains("crater") || response.Contains("stage")) {
            answerset.Add(Utility.Random<string>(new string[] {
                    "You can totally do that level.",
                    "That's one of my favourite levels.",
                    "Some people have said that's a difficult level.",
                    "Do you think that's a difficult level?", 
                    "What makes you consider this a difficult level?", 
                    "Have you felt this way about any other levels?",
                    "Have you felt this way about any other levels?",
                    "Does this level remind you of any other levels you've solved?"
            }));
            moodset.Add(string.Empty);
            answerset.Add("Some people have said this is the easiest level. Does that give you any ideas?");
            moodset.Add("easiestlevel");
        }
        if (response.Contains("looks like") || response.Contains("seems like") || response.Contains("feels like")) {
            answerset.Add("WHAT DOES THE SIMILARITY SUGGEST TO YOU?");
            moodset.Add(string.Empty);
        }
        if (response.Contains("sad") || response.Contains("unhappy") || response.Contains("upset")) {
            answerset.Add("Why do you mention being sad?"); moodset.Add(string.Empty);
            answerset.Add("Is something in your life making you sad?");
            moodset.Add("feelsad");
        }
        if (response.Contains("frustrated") || response.Contains("angry")
            || response.Contains("stupid") || response.Contains("fuck")
            || response.Contains("cunt") || response.Contains("shit")
           ) {
            answerset.Add("Do you often find yourself getting frustrated?");
            moodset.Add("feelfrustrated");
        }
        if (response.Contains("ralvinex") || response.Contains("stepheliza")) {
            answerset.Add("WE WERE DISCUSSING YOU-- NOT ME.");
            moodset.Add(string.Empty);
        }
        if (response.Contains("morgan")) {
            answerset.Add("We were talking about you, not Morgan.");
            moodset.Add(string.Empty);
        }
        if (response.Contains("robin")) {
            answerset.Add("We were talking about you, not Robin.");
            moodset.Add(string.Empty);
        }
        if (response.Contains("sorry")) {
            answerset.Add(Utility.Random<string>(new string[] { 
                    "what do you regret?",
                    "Why do you feel the need to apologise?" }));
            moodset.Add(string.Empty);
        }
        if (response.Contains("hint") || response.Contains("help")) {
            answerset.Add("are you sure you want hints? No, you don't want hints."); moodset.Add(string.Empty);
            // Only this candidate enters the "hint" branch, so a hint request must be confirmed on
            // the next line.
            answerset.Add("ok, confirm that you want a hint"); moodset.Add("hint");
        }
        // Fallback so the pool is never empty and the random index below is valid.
        if (answerset.Count == 0) {
            answerset.Add(Utility.Random<string>(new string[] { 
                "what are you finding difficult?",
                "what can you do now that you couldn't do earlier?",
                "what could you have done earlier that you can't do now?",
                "why do you think that?",
                "how?", "Are you sure?",
                "k.","mm.",
                "WHAT CONNECTIONS DO YOU SEE?", "CAN YOU ELABORATE ON THAT?", 
                    "ah ok."
                    }));
            moodset.Add(string.Empty);
        }
        // The int overload excludes the upper bound; example: three candidates give r in 0..2.
        int r = Random.Range(0, answerset.Count);
        // An empty mood clears the branch, so the next line is matched only by the general
        // keywords.
        currentbranch = moodset[r];
        return answerset[r];
    }

    void Answer() {
        string ans = MakeAnswer(question);
        // The empty string comes from clear/cls, which has already redrawn the screen and played
        // the sound.
        if (ans == string.Empty) {return;}
        if (ans == "credits") {
            question = string.Empty;
            StartCoroutine("CreditRoll");
            return;
        } 
        if (ans == "close") {
            question =string.Empty;
            // Deactivating hides the console; OnEnable later redraws the kept text when it is
            // shown again.
            // A fresh input row for when the console is shown again.
            AddString("_");
            // Deactivating stops this component's Update and coroutines; the display text is kept
            // for OnEnable.
            this.gameObject.SetActive(false);
            return;
        }
        AddReply(ans);
        asource.PlayOneShot(aclip,answervol);
    }

    IEnumerator CreditRoll() {
        // Blocks typing while the lines roll; Update keeps redrawing as AddString marks changes.
        booting = true;
        // Lines are split on '\n' only, so a file with CRLF endings keeps a trailing '\r' on each
        // line.
        string[] lines = creditsfile.text.Split('\n');	
        foreach (string l in lines) {
            AddString(l);
            // Holding any key halves the delay, e.g. 0.05 s becomes 0.025 s per line.
            yield return new WaitForSeconds(Input.anyKey ? creditdelay/2f : creditdelay);
        }
        question = string.Empty;
        AddString("_");
        booting = false;
    }

    IEnumerator BootSequence() {
        // Rows are written straight into display instead of through AddString, so no height trim
        // applies, and "..." must land at index 0 for the replacement below.
        display.Add("...");
        asource.PlayOneShot(aclip,answervol);
        yield return new WaitForSeconds(0.05f);
        asource.PlayOneShot(aclip,answervol);
        display[0] = "=====================================================";
        yield return new WaitForSeconds(0.05f);
        asource.PlayOneShot(aclip,answervol);
        display.Add(" Ralvinex's Sausage Roll hint system - ralvinex online");
        yield return new WaitForSeconds(0.05f);
        asource.PlayOneShot(aclip,answervol);
        display.Add("=====================================================");
        yield return new WaitForSeconds(0.05f);
        asource.PlayOneShot(aclip,answervol);
        display.Add("establishing connection...");
        yield return new WaitForSeconds(0.05f);
        asource.PlayOneShot(aclip,answervol);
        display.Add(">Hey, I'm Ralvinex. How can I help you?");
        display.Add("_");
        // Marks the whole boot text for redraw and then enables typing.
        changed = true;
        booting = false;
    }
    /// <summary>
    /// Polls every KeyCode value for a press this frame; the returned list is the shared field, not
    /// a copy.
    /// </summary>
    public List<KeyCode> Presses() {
        presses.Clear();
        foreach(KeyCode code  in System.Enum.GetValues(typeof(KeyCode)))
            if (Input.GetKeyDown(code)) {
                presses.Add(code);
            }
        return presses;
    }

    /// <summary>
    /// Caps the line at width characters; once full, each new character replaces the last one.
    /// Example with width 36: a 37th keystroke overwrites index 35.
    /// </summary>
    void DoInput(char c) {
        if (question.Length< width) {
            question += c;
        } else {
            char[] chars = question.ToCharArray();
            chars[width-1] = c;
            question = new string(chars);
        }
        // Shows the line with its cursor on the last row.
        display[display.Count-1] = question + "_";
        changed = true;
    }

    void RedrawTextMesh() {
        StringBuilder s = new StringBuilder();
        for (int i = 0; i <display.Count; i++)  {
            s.Append(display[i] + "\n");
        }
        textmesh.text = s.ToString();
        changed = false;
    }

    /// <summary>
    /// Runs again each time the object is re-activated after a "close".
    /// </summary>
    void OnEnable() 
    {
        if (initialboot) {return;}
        RedrawTextMesh();
        // Re-activation ends any credit roll cut short by deactivation, whose coroutine no longer
        // runs to clear booting.
        booting=false;
    }
    void Update() 
    {
        // Redraw happens before the booting check, so boot and credit text appears while input is
        // blocked.
        if (changed) RedrawTextMesh();
        if (booting) {return;}
        // Holds all characters typed this frame, so several keys, including Enter, can be handled
        // in one Update.
        string str = Input.inputString;
        for (int i =0; i< str.Length; i++) {
            char c = str[i];
            if (c == '\n')
            {
                // An empty Enter does nothing, so no blank reply is produced.
                if (question.Length >0) {
                    // The submitted row loses its cursor before Answer adds the reply rows below
                    // it.
                    display[display.Count-1] = question;
                    changed = true;
                    Answer();
                }
            } else if (c == '\b') 
            {
                // Backspace on an empty line is ignored.
                if (question.Length > 0) {
                    question = question.Substring(0,question.Length-1);
                    display[display.Count-1] = question + "_";
                    changed = true;
                }
            } else {
                DoInput(c);
            }
        }
    }
}
