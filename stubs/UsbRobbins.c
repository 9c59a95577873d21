/*
 * Stand-in for the vendor's native UsbRobbins.dll, which cannot be had here: the five functions
 * Robbins.Pinvoke declares, cdecl. Built into libUsbRobbins.so, which Mono loads for
 * DllImport("UsbRobbins.dll"). It stands in for the power supply: its state is read from the
 * text file that the environment variable USBROBBINS_FILE names, one "key value" a line:
 *
 *   present 1
 *   current 12.5
 *   rpm 900
 *   version 1.0.4
 *
 * check_for_new_hardware and update_data read the file again; a value the last read did not find
 * makes its getter fail.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int present, has_current, has_rpm;
static double current, rpm;
static char version[64];

static void read_state(void)
{
    const char *name = getenv("USBROBBINS_FILE");
    FILE *file = name ? fopen(name, "r") : NULL;
    char key[32], value[64];

    present = has_current = has_rpm = 0;
    version[0] = 0;
    if (!file)
        return;
    while (fscanf(file, "%31s %63s", key, value) == 2)
    {
        if (!strcmp(key, "present"))
            present = atoi(value);
        else if (!strcmp(key, "current"))
            has_current = sscanf(value, "%lf", &current) == 1;
        else if (!strcmp(key, "rpm"))
            has_rpm = sscanf(value, "%lf", &rpm) == 1;
        else if (!strcmp(key, "version"))
            strcpy(version, value);
    }
    fclose(file);
}

int check_for_new_hardware(void)
{
    read_state();
    return present;
}

void update_data(void)
{
    read_state();
}

int get_current(double *value)
{
    if (!present || !has_current)
        return 0;
    *value = current;
    return 1;
}

int get_rpm(double *value)
{
    if (!present || !has_rpm)
        return 0;
    *value = rpm;
    return 1;
}

/* The caller frees the string, as Mono does for a returned string. */
char *get_version(void)
{
    return strdup(version);
}
