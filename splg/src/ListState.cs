/*
 * Values 1, 2, 3 and 9 match the codes SlstText labels.
 */
namespace splg;

public enum ListState {
    LOCAL_LIST_EXISTS = 1,
    FOREIGN_LIST_EXISTS,
    REFERENCE_LIST_EXISTS,
    NO_LIST_EXISTS = 9
}
